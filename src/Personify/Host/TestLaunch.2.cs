using System;
using System.IO;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence;
using Newtonsoft.Json.Linq;
using Personify.Project;

namespace Personify.Host
{
    /// <summary>
    /// Pick a save, give it a marker, restart - into that save, with the project installed.
    /// </summary>
    internal static class TestLaunch
    {
        /// <summary>The saves the test page offers, the most recently played one marked.</summary>
        internal static JArray Saves()
        {
            // Errors are logged and an empty or partial list is returned, never an exception.
            var list = new JArray();
            try
            {
                // Fresh list first - saves made this session do not appear otherwise - and then
                // put our preview back.
                if (Singleton<LoadManager>.InstanceExists)
                {
                    // Refreshing the save info disturbs the preview, which is why it is reapplied
                    // right after.
                    Singleton<LoadManager>.Instance.RefreshSaveInfo();
                    EditorHost.ReapplyPreview();
                }
                var infos = LoadManager.SaveGames;
                if (infos == null)
                {
                    Core.Log.Warning("[test] the game has no save list yet.");
                    return list;
                }
                var newest = DateTime.MinValue;
                foreach (var s in infos)
                {
                    if (s == null)
                        continue;
                    // The save folder's write time stands in for "last played"; a missing folder
                    // counts as never played.
                    var last = Directory.Exists(s.SavePath)
                        ? Directory.GetLastWriteTimeUtc(s.SavePath) : DateTime.MinValue;
                    if (last > newest)
                        newest = last;
                    list.Add(new JObject
                    {
                        ["slot"] = s.SaveSlotNumber,
                        ["name"] = s.OrganisationName ?? "",
                        ["org"] = s.OrganisationName ?? "",
                        ["lastPlayed"] = last == DateTime.MinValue ? "" : last.ToString("o"),
                    });
                }
                // Only the first save with the newest time is marked; when every save has a
                // missing folder, the first such save is marked.
                foreach (JObject o in list)
                    if ((string)o["lastPlayed"] == newest.ToString("o"))
                    {
                        o["newest"] = true;
                        break;
                    }
            }
            catch (Exception e)
            {
                Core.Log.Error("[test] reading the save list failed: " + e.Message);
            }
            return list;
        }

        /// <summary>
        /// Install the session's project, write the launch marker for the chosen save and NPC,
        /// then restart the game into that save.
        /// </summary>
        internal static JObject Start(int slot, string npcId)
        {
            var session = EditorHost.Session;
            if (session == null)
                return Calls.Fail("no_project");
            // Slot numbers start at 1; zero or less means nothing was picked.
            if (slot <= 0)
                return Calls.Fail("no_save");
            if (string.IsNullOrEmpty(npcId) || session.Project.FindNpc(npcId) == null)
                return Calls.Fail("npc_not_found");
            // Unsaved edits are written out first so the install contains them.
            if (!session.Flush())
                return Calls.Fail("save_failed");

            // Install into the enabled packs root first: that is where the game loads from.
            var ins = Installer.Install(session.Project, GameData.PacksRoot, GameData.KnownNpcs());
            if (!ins.ok)
            {
                Core.Log.Warning($"[test] not started: install answered {ins.code} ({ins.text}).");
                return Calls.Fail(ins.code ?? "install_failed");
            }

            // Looked up by name through reflection; if either method is missing, nothing is
            // written.
            var marker = GameData.PersonnelMethod("Personnel.Testing.LaunchMarker", "Write");
            var restart = GameData.PersonnelMethod("Personnel.Testing.LaunchMarker", "RestartGame");
            if (marker == null || restart == null)
                return Calls.Fail("personnel_missing");
            try
            {
                var m = marker.Invoke(null, new object[] { slot, npcId });
                // Only a true bool counts as success; null or any other type fails.
                if (!(m is bool wrote && wrote))
                    return Calls.Fail("marker_failed");

                Core.Log.Msg($"[test] '{session.Project.Folder}' installed, marker for save {slot} and NPC '{npcId}' written - restarting.");
                // Close the editor session before the restart.
                EditorHost.CloseProject();
                // CloseProject runs before the restart call, so a failed restart still leaves the
                // editor closed.
                var r = restart.Invoke(null, null);
                if (!(r is bool ok && ok))
                    return Calls.Fail("restart_failed");
                return new JObject { ["ok"] = true };
            }
            catch (Exception e)
            {
                // Reflection wraps errors in an invocation exception, so the inner message is the
                // useful one.
                Core.Log.Error("[test] starting the test failed: " + (e.InnerException?.Message ?? e.Message));
                return Calls.Fail("restart_failed");
            }
        }
    }
}
