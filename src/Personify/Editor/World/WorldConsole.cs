/*
 * Adds a console command, handled before the game's own console sees it, that forces a fresh world
 * capture. Both SubmitCommand overloads are patched with Harmony prefixes that hand the line to
 * WorldConsole; a handled line skips the game's command, anything else passes through. The last
 * frame and line handled are kept as shared state so one line reaching both overloads acts only
 * once.
 */
using System.Collections.Generic;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using Il2CppScheduleOne;

namespace Personify.Editor.World;

// `personify capture` - forces a fresh world capture from the game's
// console without restarting the game.
internal static class WorldConsole
{
    /// <summary>
    /// The first word that marks a line as this mod's command, matched case-insensitively.
    /// </summary>
    private const string Prefix = "personify";
    // Both SubmitCommand overloads can see the same line in one frame,
    // so a line is handled only once per frame.
    private static int _lastFrame = -1;
    /// <summary>
    /// Paired with _lastFrame: only the same line in the same frame counts as a repeat.
    /// </summary>
    private static string _lastSig = "";

    internal static bool TryHandle(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return false;
        // Splits on spaces and drops empty pieces, so extra spaces between words are ignored.
        return Dispatch(line.Trim().Split(' ', System.StringSplitOptions.RemoveEmptyEntries));
    }

    internal static bool TryHandle(Il2CppSystem.Collections.Generic.List<string> args)
    {
        if (args == null || args.Count == 0) return false;
        var p = new string[args.Count];
        // Copies the Il2Cpp list into a managed array so both overloads share one Dispatch.
        for (int i = 0; i < args.Count; i++) p[i] = args[i];
        return Dispatch(p);
    }

    private static bool Dispatch(string[] p)
    {
        // Returning false leaves the line to the game's console.
        if (p.Length == 0 || !p[0].Equals(Prefix, System.StringComparison.OrdinalIgnoreCase)) return false;
        var sig = string.Join(" ", p);
        // A repeat still returns true, so the game does not also try to run it.
        if (Time.frameCount == _lastFrame && sig == _lastSig) return true;
        _lastFrame = Time.frameCount;
        _lastSig = sig;
        // A bare "personify" or any unknown verb prints the help line.
        var verb = p.Length > 1 ? p[1].ToLowerInvariant() : "help";
        if (verb == "capture")
        {
            Core.Log?.Msg("[world] capture requested from the console.");
            WorldCapture.OnMainScene(force: true);
        }
        else
        {
            Core.Log?.Msg("personify capture - read the map, places and ground again for the World tab.");
        }
        return true;
    }
}

[HarmonyPatch(typeof(Il2CppScheduleOne.Console), nameof(Il2CppScheduleOne.Console.SubmitCommand),
              new System.Type[] { typeof(string) })]
internal static class Personify_Console_SubmitCommand_String_Patch
{
    private static bool Prefix(string args)
    {
        // A true return from TryHandle makes the prefix return false and skip the game's method;
        // on an exception the game's own handling runs.
        try { return !WorldConsole.TryHandle(args); }
        catch (System.Exception ex) { Core.Log?.Error("[world] console command failed: " + ex.Message); return true; }
    }
}

[HarmonyPatch(typeof(Il2CppScheduleOne.Console), nameof(Il2CppScheduleOne.Console.SubmitCommand),
              new System.Type[] { typeof(Il2CppSystem.Collections.Generic.List<string>) })]
internal static class Personify_Console_SubmitCommand_List_Patch
{
    private static bool Prefix(Il2CppSystem.Collections.Generic.List<string> args)
    {
        try { return !WorldConsole.TryHandle(args); }
        catch (System.Exception ex) { Core.Log?.Error("[world] console command failed: " + ex.Message); return true; }
    }
}
