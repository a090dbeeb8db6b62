using System;

namespace Personify.Project;

/// <summary>Log hooks; by default they write to the console.</summary>
public static class ProjectLog
{
    /// <summary>
    /// Public fields, so the host can swap any hook for its own logger.
    /// </summary>
    public static Action<string> Info = m => Console.WriteLine("[info] " + m);
    public static Action<string> Warn = m => Console.WriteLine("[warn] " + m);
    public static Action<string> Error = m => Console.WriteLine("[error] " + m);
}
