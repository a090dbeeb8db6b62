/*
 * Registers a Personify phone app with the Sideload API and binds named JS calls to handlers that
 * reply with compact JSON. Per-NPC calls go through WithNpc, which splits "folder\nnpcId",
 * re-reads the project from disk and finds the NPC. The matching action then edits that NPC's
 * spawn point or schedule, jumps the player to it, or installs and applies its look, and replies
 * through Answer with the NPC card. AddStep keeps a copy of each step it adds in a session-wide
 * dictionary, and UndoStep later finds and removes that step by its content. PhoneLocalization
 * reads an embedded German table, merges it with the editor's strings, registers the result, and
 * translates every message the handlers return.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Il2CppScheduleOne.NPCs;
using MelonLoader.Utils;
using Personify.Project;
using Sideload.Api;
using Core = Personify.Core;
namespace Personify.App;

public static class PhoneApp
{
    internal const string AppId = "personify-phone";
    private const string Bundle = "Personify.Assets.phone";

    /// <summary>
    /// Assigned in Register by Apps.Register; On calls OnCall on it, so the handlers can only be
    /// bound after that assignment.
    /// </summary>
    private static AppHandle _app;
    private static bool _registered;

    private static string PacksRoot => Path.Combine(MelonEnvironment.UserDataDirectory, "Personnel", "Packs");

    public static void Register()
    {
        if (_registered)
        {
            Core.Log.Warning("[phone] Register called again - the app is already registered.");
            return;
        }
        // Set before the try, so a registration that throws is not retried by a later call.
        _registered = true;

        try
        {
            // Falls back to the editor's projects path only when nothing set a root earlier; a
            // root that is already set is kept.
            if (string.IsNullOrEmpty(ProjectFiles.Root))
            {
                ProjectFiles.Root = Editor.Paths.Projects;
                Core.Log.Msg($"[phone] projects root was not set yet - using {ProjectFiles.Root}.");
            }

            PhoneLocalization.Register();
            PhoneState.Load();
            PhoneState.CaptureLaunchMarker(); // how npcs found *this* boot's save - before anything wipes it

            // The app handle has to exist before any On call below, because On binds each handler
            // through it.
            _app = Apps.Register(AppId, Bundle, "Personify", "Personify");
            _app.Orientation("portrait", "landscape");

            On("phone.init", _ => Init());
            On("phone.projects", _ => Projects());
            On("phone.npcs", NpcList);
            // Only this call passes remember: true, so opening an NPC card stores it as the last
            // selection and the edit actions leave that selection alone.
            On("phone.npc", a => WithNpc(a, (p, n) => Answer(true, null, p, n, remember: true)));
            On("phone.spawn", a => WithNpc(a, SetSpawn));
            On("phone.step", a => WithNpc(a, AddStep));
            On("phone.undo", a => WithNpc(a, UndoStep));
            On("phone.jump", a => WithNpc(a, Jump));
            On("phone.look", a => WithNpc(a, ApplyLook));

            // When Sideload is not available yet, the registration above is queued rather than
            // dropped, and only the log line differs.
            Core.Log.Msg(Apps.Available
                ? "[phone] app registered with Sideload."
                : "[phone] Sideload is not loaded yet - the app registration is queued.");
        }
        catch (Exception e)
        {
            // _registered stays true here, so a failed registration is only logged and never
            // retried.
            Core.Log.Error($"[phone] registering the phone app failed: {e.Message}");
        }
    }

    // Every JS->C# call goes through here: JSON in, JSON out, and nothing escapes as an exception.
    private static void On(string name, Func<string, JObject> handler) =>
        _app.OnCall(name, arg => Run(name, arg, handler));

    /// <summary>
    /// A handler that returns null gets the same generic failure reply as one that throws. The log
    /// swaps newlines in the argument for " / ", so a "folder\nnpcId" argument stays on one log
    /// line.
    /// </summary>
    private static string Run(string name, string arg, Func<string, JObject> handler)
    {
        try { return (handler(arg) ?? Fail("Something went wrong. See the log.")).ToString(Formatting.None); }
        catch (Exception e)
        {
            Core.Log.Error($"[phone] {name}({arg?.Replace("\n", " / ")}) failed: {e}");
            return Fail("Something went wrong. See the log.").ToString(Formatting.None);
        }
    }

    // Shapes ---------------------------------------------------------------------------------

    private static JObject Fail(string en, params object[] args) =>
        new JObject { ["ok"] = false, ["msg"] = PhoneLocalization.T(en, args) };

    /// <summary>
    /// Sends the translated string table and the remembered project and NPC, so the UI can reopen
    /// the last selection.
    /// </summary>
    private static JObject Init() => new JObject
    {
        ["ok"] = true,
        ["strings"] = PhoneLocalization.Strings(),
        ["last"] = new JObject { ["project"] = PhoneState.Project, ["npc"] = PhoneState.Npc }
    };

    private static JObject Projects()
    {
        var a = new JArray();
        foreach (ProjectSummary p in ProjectFiles.List())
            a.Add(new JObject { ["folder"] = p.folder, ["name"] = p.name, ["npcs"] = p.npcs });
        Core.Log.Msg($"[phone] listed {a.Count} project(s) from {ProjectFiles.Root}.");
        return new JObject { ["ok"] = true, ["projects"] = a };
    }

    /// <summary>
    /// The argument is the bare folder name. The remembered NPC is kept only when the same project
    /// was already the remembered one; opening a different project clears it.
    /// </summary>
    private static JObject NpcList(string folder)
    {
        PackProject p = Open(folder);
        if (p == null) return Fail("Project not found.");
        PhoneState.Remember(p.Folder, PhoneState.Project == p.Folder ? PhoneState.Npc : null);

        var npcs = new JArray();
        // Entries that are not objects or have a blank id are skipped. The name falls back to the
        // id, the step count is 0 when schedule is not a list, and spawn is true only when the
        // spawn object has an x.
        foreach (JToken t in p.Npcs)
            if (t is JObject n && !string.IsNullOrWhiteSpace((string)n["id"]))
                npcs.Add(new JObject
                {
                    ["id"] = (string)n["id"],
                    ["name"] = (string)n["name"] ?? (string)n["id"],
                    ["steps"] = (n["schedule"] as JArray)?.Count ?? 0,
                    ["spawn"] = n["spawn"] is JObject s && s["x"] != null
                });
        return new JObject { ["ok"] = true, ["folder"] = p.Folder, ["name"] = p.Name, ["npcs"] = npcs };
    }

    // Project + NPC resolution, shared by every per-NPC call --------------------------------

    // The project is re-read from disk on every call - never cached.
    private static PackProject Open(string folder)
    {
        // Each rejection logs a warning and returns null, and callers turn null into "Project not
        // found."
        if (string.IsNullOrWhiteSpace(folder)) { Core.Log.Warning("[phone] no project folder given."); return null; }
        // Rejects names with characters that are invalid in a file name and any "..".
        if (folder.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || folder.Contains(".."))
        {
            Core.Log.Warning($"[phone] '{folder}' is not a project folder name."); return null;
        }
        if (!Directory.Exists(ProjectFiles.ProjectDir(folder)))
        {
            Core.Log.Warning($"[phone] project '{folder}' does not exist."); return null;
        }
        PackProject p = ProjectFiles.Load(folder);
        if (p == null) Core.Log.Warning($"[phone] project '{folder}' could not be loaded.");
        return p;
    }

    // A JS args string is "folder\nnpcId"; the folder is re-validated before use.
    private static JObject WithNpc(string arg, Func<PackProject, JObject, JObject> action)
    {
        // "Town\nbob" splits into ["Town", "bob"]. A missing separator, or an id that itself holds
        // a newline, gives a part count other than 2 and fails.
        string[] parts = (arg ?? "").Split('\n');
        if (parts.Length != 2) { Core.Log.Warning($"[phone] call argument '{arg}' is not 'folder\\nnpcId'."); return Fail("NPC not found."); }
        PackProject p = Open(parts[0]);
        if (p == null) return Fail("Project not found.");
        JObject n = p.FindNpc(parts[1]);
        if (n == null) { Core.Log.Warning($"[phone] project '{p.Folder}' has no NPC '{parts[1]}'."); return Fail("NPC not found."); }
        return action(p, n);
    }

    /// <summary>
    /// Used as the _recorded key. That dictionary ignores case, so two keys that differ only in
    /// case share one undo list.
    /// </summary>
    private static string Key(PackProject p, JObject n) => p.Folder + "\n" + (string)n["id"];

    // The one reply shape for every per-NPC call: the selected npc with everything the card shows.
    private static JObject Answer(bool ok, string msg, PackProject p, JObject n, bool remember = false)
    {
        string id = (string)n["id"];
        if (remember) PhoneState.Remember(p.Folder, id);

        JObject spawn = null;
        // The spawn is shown only when x and z exist. A missing y is shown as 0, and a missing
        // region as "".
        if (n["spawn"] is JObject s && s["x"] != null && s["z"] != null)
            spawn = new JObject
            {
                ["region"] = (string)s["region"] ?? "",
                ["at"] = Coords((double?)s["x"] ?? 0, (double?)s["y"] ?? 0, (double?)s["z"] ?? 0)
            };

        var steps = new JArray();
        // Schedule entries that are not objects are left off the card. An entry without a time
        // gets "".
        if (n["schedule"] is JArray sc)
            foreach (JToken t in sc)
                if (t is JObject st)
                    steps.Add(new JObject { ["time"] = (string)st["time"] ?? "", ["text"] = Describe(st) });

        return new JObject
        {
            ["ok"] = ok,
            ["msg"] = msg,
            ["npc"] = new JObject
            {
                ["id"] = id,
                ["name"] = (string)n["name"] ?? id,
                ["folder"] = p.Folder,
                ["project"] = p.Name,
                ["live"] = PhoneWorld.FindNpc((string)n["saveId"], id) != null,
                ["spawn"] = spawn,
                ["steps"] = steps,
                ["canUndo"] = _recorded.TryGetValue(Key(p, n), out List<JObject> r) && r.Count > 0
            }
        };
    }

    /// <summary>
    /// Fixed one-decimal output that does not depend on the game's culture: (12.345, 0, -3.96)
    /// gives "12.3, 0.0, -4.0".
    /// </summary>
    private static string Coords(double x, double y, double z) =>
        string.Format(CultureInfo.InvariantCulture, "{0:0.0}, {1:0.0}, {2:0.0}", x, y, z);

    // One plain-English line per schedule step - no ids, so the screen reads like a friend's text.
    private static string Describe(JObject step)
    {
        string verb;
        // The type is matched case-insensitively. A missing or unknown type becomes "Custom step".
        switch (((string)step["type"] ?? "").ToLowerInvariant())
        {
            case "walkto": verb = "Walk to"; break;
            case "stayinbuilding": verb = "Go inside"; break;
            case "locationaction": verb = "Hang out"; break;
            case "sit": verb = "Sit down"; break;
            case "drivetocarpark": verb = "Drive to"; break;
            case "useatm": verb = "Use an ATM"; break;
            case "usevendingmachine": verb = "Use a vending machine"; break;
            default: verb = "Custom step"; break;
        }
        // A named building wins over a parking lot, which wins over a seat set. The position is
        // used only when none of these is set.
        string place = (string)step["building"] ?? (string)step["parkingLot"] ?? (string)step["seatSet"];
        if (string.IsNullOrEmpty(place) && step["position"] is JArray p && p.Count >= 3)
        {
            try
            {
                // A non-numeric entry throws and is logged, leaving the line without a place.
                Vector3 pos = new Vector3((float)p[0], (float)p[1], (float)p[2]);
                // A region name is preferred, and the rounded coordinates are the fallback.
                place = PhoneWorld.RegionAt(pos) ?? Coords(pos.x, pos.y, pos.z);
            }
            catch (Exception e)
            {
                Core.Log.Warning($"[phone] unreadable step position {p.ToString(Formatting.None)}: {e.Message}");
            }
        }
        // Only the verb is translated. The place is appended as it is.
        string line = PhoneLocalization.T(verb);
        return string.IsNullOrEmpty(place) ? line : line + " " + place;
    }

    // Saving - failing to write is a message, never an exception; the in-memory value stays.
    private static JObject Saved(PackProject p, JObject n, string en, params object[] args)
    {
        // Answer is called without remember, so saving never changes the stored selection. A
        // failed save still returns the NPC as it was edited in memory.
        return ProjectFiles.Save(p)
            ? Answer(true, PhoneLocalization.T(en, args), p, n)
            : Answer(false, PhoneLocalization.T("Saving failed. See the log."), p, n);
    }

    // Actions --------------------------------------------------------------------------------

    // Wherever the player stands, facing the way they face - written into the scheduleEditor
    // "Set Start Point" shape (spawn.physical + auto, region only inside a region).
    private static JObject SetSpawn(PackProject p, JObject n)
    {
        // Nothing in the project changes when there is no player position.
        if (!PhoneWorld.TryPlayer(out Vector3 pos, out float yaw))
            return Answer(false, PhoneLocalization.T("Load into a save first."), p, n);

        // A spawn that is missing or is not an object is replaced with a new, empty one.
        if (!(n["spawn"] is JObject s)) n["spawn"] = s = new JObject();
        // Position is rounded to 2 decimals and yaw to 1 decimal.
        s["x"] = Math.Round(pos.x, 2);
        s["y"] = Math.Round(pos.y, 2);
        s["z"] = Math.Round(pos.z, 2);
        s["rotationY"] = Math.Round(yaw, 1);

        string region = PhoneWorld.RegionAt(pos);
        // When the new position is outside every region, an old region is removed so it cannot
        // label the new point. The warning is logged only when there was one to remove.
        if (!string.IsNullOrEmpty(region)) s["region"] = region;
        else if (s.Remove("region"))
            Core.Log.Warning($"[phone] '{n["id"]}': no region at {pos}, the old region was removed.");
        s["physical"] = true;
        s["auto"] = true;

        Core.Log.Msg($"[phone] '{n["id"]}' starts at {pos} facing {yaw:0} ({region ?? "no region"}).");
        // With no region the message has no placeholder, and string.Format ignores the unused
        // argument.
        return Saved(p, n, string.IsNullOrEmpty(region) ? "Start point set." : "Start point set in {0}.", region);
    }

    // The "Add Step" record: one walkTo entry with the player's position and world clock,
    // kept remembered so "Undo step" can take it back out.
    private static JObject AddStep(PackProject p, JObject n)
    {
        if (!PhoneWorld.TryPlayer(out Vector3 pos, out _)) return Answer(false, PhoneLocalization.T("Load into a save first."), p, n);
        string time = PhoneWorld.Clock();
        // A null clock is treated like having no save loaded, and no step is added.
        if (time == null) return Answer(false, PhoneLocalization.T("Load into a save first."), p, n);

        var step = new JObject { ["type"] = "walkTo", ["time"] = time,
            ["position"] = new JArray(Math.Round(pos.x, 2), Math.Round(pos.y, 2), Math.Round(pos.z, 2)),
            ["warpIfSkipped"] = true };
        // The warning is logged only when the schedule held some non-list value. A missing or
        // JSON-null schedule is replaced without one.
        if (!(n["schedule"] is JArray sc))
        {
            if (n["schedule"] != null && n["schedule"].Type != JTokenType.Null)
                Core.Log.Warning($"[phone] '{n["id"]}' had a schedule that is not a list - replaced with an empty one.");
            n["schedule"] = sc = new JArray();
        }
        sc.Add(step);
        // After sorting, the step number is its place in time order, not the count. With steps at
        // 0800 and 1200, adding 0930 reports "Step 2".
        SortByTime(sc);

        string key = Key(p, n);
        if (!_recorded.TryGetValue(key, out List<JObject> r)) _recorded[key] = r = new List<JObject>();
        // A copy is recorded because the project is re-read on every call. UndoStep compares by
        // content, never by reference. The record is added before saving, so it stays whether or
        // not the save succeeds.
        r.Add((JObject)step.DeepClone());
        Core.Log.Msg($"[phone] '{n["id"]}' route step {sc.Count} at {time}: {pos}.");
        return Saved(p, n, "Step {0} added at {1}.", sc.IndexOf(step) + 1, time);
    }

    // Removes the newest step this session recorded - matched by content, since the schedule
    // is sorted by time and an index would not survive that.
    private static JObject UndoStep(PackProject p, JObject n)
    {
        string key = Key(p, n);
        if (!_recorded.TryGetValue(key, out List<JObject> r) || r.Count == 0)
        {
            Core.Log.Msg($"[phone] undo for '{n["id"]}': nothing recorded in this session.");
            return Answer(false, PhoneLocalization.T("No recorded step to remove."), p, n);
        }
        // The newest record is taken off before the search. If the step is no longer found, that
        // record is gone anyway, and the next undo tries the one before it.
        JObject want = r[r.Count - 1];
        r.RemoveAt(r.Count - 1);

        // Searching from the end means that, of two identical steps, the later one is removed.
        if (n["schedule"] is JArray sc)
            for (int i = sc.Count - 1; i >= 0; i--)
                if (JToken.DeepEquals(sc[i], want))
                {
                    sc.RemoveAt(i);
                    Core.Log.Msg($"[phone] '{n["id"]}' recorded step at {want["time"]} removed.");
                    return Saved(p, n, "Last step removed.");
                }
        Core.Log.Warning($"[phone] undo for '{n["id"]}': the recorded step at {want["time"]} is no longer in the schedule (edited elsewhere).");
        return Answer(false, PhoneLocalization.T("That step was already changed elsewhere."), p, n);
    }

    // "Jump to npc": once per tap, when the player asks - nothing follows the NPC.
    private static JObject Jump(PackProject p, JObject n)
    {
        string id = (string)n["id"];
        string label = (string)n["name"] ?? id;
        // The lookup uses both saveId and id, the same pair the card's live flag uses.
        NPC npc = PhoneWorld.FindNpc((string)n["saveId"], id);
        if (npc == null)
        {
            Core.Log.Msg($"[phone] jump: '{id}' is not in this world.");
            return Answer(false, PhoneLocalization.T("{0} is not in this world.", label), p, n);
        }
        if (!PhoneWorld.TeleportNextTo(npc))
            return Answer(false, PhoneLocalization.T("Jump failed. See the log."), p, n);
        return Answer(true, PhoneLocalization.T("Jumped to {0}.", label), p, n);
    }

    // "Apply look": save -> install into the packs folder -> apply to the NPC if it is in the world.
    private static JObject ApplyLook(PackProject p, JObject n)
    {
        string id = (string)n["id"];
        string label = (string)n["name"] ?? id;

        // A failed save stops the action before anything is installed.
        if (!ProjectFiles.Save(p))
            return Answer(false, PhoneLocalization.T("Saving failed. See the log."), p, n);

        // Only the code "blocked" gets the project-errors message. Any other failure code gets the
        // generic one.
        InstallResult r = Installer.Install(p, PacksRoot);
        if (!r.ok)
        {
            Core.Log.Warning($"[phone] look for '{id}': install answered {r.code} ({r.text}).");
            return Answer(false,
                PhoneLocalization.T(r.code == "blocked" ? "Not installed: the project has errors." : "Install failed. See the log."), p, n);
        }

        // NoPersonnel and NotInWorld still reply ok, because the install itself succeeded.
        // NoDefinition and unknown outcomes reply not ok.
        switch (PhoneLook.Apply(id, (string)n["saveId"]))
        {
            case PhoneLook.Outcome.Applied:
                return Answer(true, PhoneLocalization.T("Look applied."), p, n);
            case PhoneLook.Outcome.NoPersonnel:
                return Answer(true, PhoneLocalization.T("Installed. The look changes on the next save load."), p, n);
            case PhoneLook.Outcome.NoDefinition:
                return Answer(false, PhoneLocalization.T("Installed. Personnel did not load this NPC."), p, n);
            case PhoneLook.Outcome.NotInWorld:
                return Answer(true, PhoneLocalization.T("Installed. {0} is not in this world.", label), p, n);
            default:
                return Answer(false, PhoneLocalization.T("Installed. The look could not be applied. See the log."), p, n);
        }
    }

    // Steps without a readable time sort last, ties keep their order, and step objects are moved as a whole.
    private static void SortByTime(JArray arr)
    {
        if (arr.Count < 2) return;
        // Each step carries its original index as a tie-breaker, so steps with equal times keep
        // their order even though List.Sort alone does not promise that.
        var keyed = new List<(int minutes, int order, JToken step)>();
        for (int i = 0; i < arr.Count; i++)
            keyed.Add((Minutes(arr[i] as JObject) ?? int.MaxValue, i, arr[i])); // no readable time: after every real one
        keyed.Sort((x, y) => x.minutes != y.minutes ? x.minutes.CompareTo(y.minutes) : x.order.CompareTo(y.order));
        // The array is rebuilt from the sorted tuples. AddStep's IndexOf expects to find the same
        // step object back in it.
        arr.Clear();
        foreach ((int _, int _, JToken t) in keyed) arr.Add(t);
    }

    // "720", 720 or "07:30" -> minutes of the day, null when it is not a schedule time.
    private static int? Minutes(JObject step)
    {
        JToken raw = step?["time"];
        if (raw == null) return null;
        int t;
        // Both forms are read as HHMM. "07:30" becomes 730, which is 7 h 30 m, or 450. The integer
        // 720 is 7 h 20 m, or 440.
        if (raw.Type == JTokenType.Integer) t = (int)raw;
        else
        {
            string s = ((string)raw)?.Trim().Replace(":", "");
            if (string.IsNullOrEmpty(s) || !int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out t))
                return null;
        }
        int h = t / 100, m = t % 100;
        // Out-of-range parts give null, not a wrapped time: "2460" has hour 24 and "1275" has
        // minute 75. A negative value such as -30 has a negative minute part and also gives null.
        return h is >= 0 and < 24 && m is >= 0 and < 60 ? h * 60 + m : null;
    }

    // Steps recorded this session, per npc, oldest first - what "Undo step" may remove.
    private static readonly Dictionary<string, List<JObject>> _recorded =
        new Dictionary<string, List<JObject>>(StringComparer.OrdinalIgnoreCase);
}

// en -> the L10n "de" table for the phone UI (phone.de.json + the editor strings beside it).
internal static class PhoneLocalization
{
    private const string PhoneResource = "Personify.Assets.phone.de.json";
    private const string EditorResource = "Personify.Assets.editor.de.json";
    /// <summary>
    /// Holds only the phone table. T uses it as a fallback, and Strings uses its keys.
    /// </summary>
    private static readonly Dictionary<string, string> _phone = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// Any language code starting with "de", such as "de-AT", counts as German.
    /// </summary>
    private static bool German => WelteNia.Localization.L10n.Language.StartsWith("de", StringComparison.OrdinalIgnoreCase);

    internal static void Register()
    {
        // Without the phone table nothing is registered at all, not even the editor strings.
        if (!Read(PhoneResource, _phone, required: true)) return;

        // the editor's strings first; phone strings fill in the keys the editor does not have
        var merged = new Dictionary<string, string>(StringComparer.Ordinal);
        Read(EditorResource, merged, required: false);
        // Editor strings win on duplicate keys. A phone string is added only for keys the editor
        // table lacks.
        foreach (KeyValuePair<string, string> kv in _phone) if (!merged.ContainsKey(kv.Key)) merged[kv.Key] = kv.Value;

        WelteNia.Localization.L10n.Register("de", merged);
        Core.Log.Msg($"[phone] {_phone.Count} German phone strings registered ({merged.Count} with the editor's); language {WelteNia.Localization.L10n.Language}.");
    }

    private static bool Read(string resource, Dictionary<string, string> into, bool required)
    {
        try
        {
            using (Stream res = typeof(PhoneLocalization).Assembly.GetManifestResourceStream(resource))
            {
                if (res == null)
                {
                    if (required) Core.Log.Warning($"[phone] {resource} is not embedded - the phone app shows English only.");
                    else Core.Log.Msg($"[phone] {resource} is not embedded - only the phone strings are registered.");
                    return false;
                }
                using (var sr = new StreamReader(res))
                    foreach (JProperty p in Newtonsoft.Json.Linq.JObject.Parse(sr.ReadToEnd()).Properties())
                        if (p.Value.Type == JTokenType.String) into[p.Name] = (string)p.Value;
            }
            return true;
        }
        catch (Exception e)
        {
            Core.Log.Error($"[phone] reading {resource} failed ({e.Message}) - the phone app shows English only.");
            return false;
        }
    }

    internal static string T(string en)
    {
        string g = WelteNia.Localization.L10n.T(en);
        // When the language is German but L10n returns the English text unchanged, the phone
        // table's entry is used instead. Otherwise the L10n result stands.
        return German && string.Equals(g, en, StringComparison.Ordinal) && _phone.TryGetValue(en, out string v) ? v : g;
    }

    // "{0}" translations with broken placeholders must not break the caller - English wins over an exception.
    internal static string T(string en, params object[] args)
    {
        // A translation whose placeholders do not fit the arguments throws FormatException, and
        // the English pattern is formatted with the same arguments instead.
        try { return string.Format(T(en), args); }
        catch (FormatException e)
        {
            Core.Log.Warning($"[phone] translation of '{en}' has broken placeholders ({e.Message}) - English is shown.");
            return string.Format(en, args);
        }
    }

    // The whole table as one object - the UI renders English (the markup's texts) where the table has no entry.
    internal static JObject Strings()
    {
        var o = new JObject();
        // Each key is passed through T, so the values follow the current language. The object is
        // empty when the phone table was not loaded.
        foreach (string k in _phone.Keys) o[k] = T(k);
        return o;
    }
}
