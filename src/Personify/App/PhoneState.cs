using System;
using System.IO;
using MelonLoader.Utils;
using Newtonsoft.Json.Linq;
using static Personify.Core;
using Personify.Project;

namespace Personify.App;

/// <summary>The phone's remembered project and NPC. phone.json keeps the last choice; Personnel/launch.json, a launch
/// marker, names the NPC being worked on in the editor - the phone takes that over when asked to capture it.</summary>
internal static class PhoneState
{
    /// <summary>The phone's choice file - a small JSON object with the project folder and the NPC.</summary>
    internal static string FilePath => Path.Combine(Editor.Paths.Root, "phone.json");

    /// <summary>
    /// Written by the editor side under Personnel's own user-data folder, not under the phone's
    /// root.
    /// </summary>
    static string LaunchFile
        => Path.Combine(MelonEnvironment.UserDataDirectory, "Personnel", "launch.json");

    /// <summary>
    /// Both stay null until Load or Remember sets them; null means no remembered choice.
    /// </summary>
    internal static string Project { get; private set; }
    internal static string Npc { get; private set; }

    internal static void Load()
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                Log.Msg("[phone] no phone.json yet - the app opens at the project list.");
                return;
            }
            // A file that parses but lacks a key leaves that property null rather than failing.
            var obj = JObject.Parse(File.ReadAllText(FilePath));
            Project = (string)obj["project"];
            Npc = (string)obj["npc"];
            Log.Msg($"[phone] last choice: project '{Project}', NPC '{Npc}'.");
        }
        catch (Exception ex)
        {
            // Any read or parse error leaves Project and Npc as they were, so the app falls back
            // to the project list.
            Log.Warning($"[phone] {FilePath} is unreadable ({ex.Message}) - the app opens at the project list.");
        }
    }

    internal static void Remember(string folder, string npc)
    {
        // An unchanged choice writes nothing, so repeated calls cost no disk write.
        if (string.Equals(folder, Project, StringComparison.Ordinal)
            && string.Equals(npc, Npc, StringComparison.Ordinal))
            return;
        // Memory is updated before the write, so a failed write still keeps the choice for this
        // session.
        Project = folder;
        Npc = npc;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            var obj = new JObject { ["project"] = folder, ["npc"] = npc };
            // Written atomically so a crash mid-write cannot leave a half-written phone.json for
            // the next Load.
            ProjectFiles.WriteAtomic(FilePath, obj.ToString());
            Log.Msg($"[phone] remembered project '{folder}', NPC '{npc}'.");
        }
        catch (Exception ex)
        {
            Log.Warning($"[phone] writing {FilePath} failed ({ex.Message}) - the choice is kept until the game closes.");
        }
    }

    /// <summary>The launch marker names the NPC the editor was started for. When a project holds that NPC, the marker
    /// wins over the remembered phone choice.</summary>
    internal static void CaptureLaunchMarker()
    {
        if (!File.Exists(LaunchFile))
        {
            Log.Msg("[phone] no Personnel launch marker - keeping the last phone choice.");
            return;
        }
        string npcId;
        try { npcId = (string)JObject.Parse(File.ReadAllText(LaunchFile))["npcId"]; }
        catch (Exception ex)
        {
            Log.Warning($"[phone] launch marker {LaunchFile} unreadable ({ex.Message}) - keeping the last phone choice.");
            return;
        }
        if (string.IsNullOrWhiteSpace(npcId))
        {
            Log.Msg("[phone] launch marker names no NPC - keeping the last phone choice.");
            return;
        }
        // ProjectFiles.List depends on the projects root, so the marker cannot be resolved before
        // it is set.
        if (string.IsNullOrEmpty(ProjectFiles.Root))
        {
            Log.Warning("[phone] projects root is not set yet - the launch marker is ignored.");
            return;
        }
        // Search every version-2 project for the NPC and remember its exact (folder, npc).
        foreach (var project in ProjectFiles.List())
        {
            // Only format version 2 projects are searched; other versions are skipped even if they
            // hold the NPC.
            if (project.formatVersion != PackProject.FormatVersion) continue;
            var loaded = ProjectFiles.Load(project.folder, false);
            var npc = loaded?.FindNpc(npcId);
            if (npc != null)
            {
                // The NPC's id is taken from the project, not the marker, so the stored id keeps
                // the project's own spelling.
                Remember(project.folder, (string)npc["id"]);
                Log.Msg($"[phone] launch marker: NPC '{npcId}' is in project '{project.folder}', the app opens there.");
                return;
            }
        }
        // Falls through here when every project was skipped or none matched; the earlier choice is
        // left untouched.
        Log.Warning($"[phone] launch marker names NPC '{npcId}', but no project holds it - keeping the last phone choice.");
    }
}
