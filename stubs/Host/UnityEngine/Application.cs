// Stand-in for UnityEngine.Application and WaitForSeconds (the coroutine runner waits it out).
namespace UnityEngine
{
    public static partial class Application
    {
        /// <summary>The game's version; the stand-in game sets it from town.json.</summary>
        public static string version { get; set; } = "";
    }

    public sealed class WaitForSeconds
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }
}
