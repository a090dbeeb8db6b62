using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence;
using Newtonsoft.Json.Linq;
using Personify.Project;

namespace Personify.Host
{
    /// <summary>
    /// The edit loop from the detail view: save and install the project, write Personnel's launch
    /// marker, restart the game and meet the test NPC in the chosen save. Fail answers carry a
    /// code; the editor words it.
    /// </summary>
    internal static class TestLaunch
    {
        private const string MarkerApi = "Personnel.Testing.LaunchMarker";

        /// <summary>
        /// The save list as the detail view shows it: slot, organisation name and last-played time.
        /// The game's LoadManager.RefreshSaveInfo rebuilds it from the info files. The newest save
        /// is marked.
        /// </summary>
        internal static JArray Saves()
        {
            var list = new JArray();
            try
            {
                // Refreshed only when the LoadManager exists. Otherwise the static list is read as
                // it stands.
                if (LoadManager.InstanceExists)
                {
                    LoadManager.Instance.RefreshSaveInfo();
                    EditorHost.ReapplyPreview();
                }
                var saves = LoadManager.SaveGames;
                if (saves == null)
                {
                    Core.Log.Warning("[test] the game has no save list yet.");
                    return list;
                }
                // "Newest" goes by the save folder's last write time. A missing folder gives
                // MinValue and an empty "lastPlayed".
                var newest = DateTime.MinValue;
                foreach (var s in saves)
                {
                    if (s == null) continue;
                    var when = System.IO.Directory.Exists(s.SavePath)
                        ? System.IO.Directory.GetLastWriteTimeUtc(s.SavePath) : DateTime.MinValue;
                    if (when > newest) newest = when;
                    list.Add(new JObject
                    {
                        ["slot"] = s.SaveSlotNumber,
                        ["name"] = s.OrganisationName ?? "",
                        ["org"] = s.OrganisationName ?? "",
                        ["lastPlayed"] = when == DateTime.MinValue ? "" : when.ToString("o"),
                    });
                }
                // Only the first row with the newest time is marked. If every folder is missing,
                // newest stays MinValue, whose "o" text never equals "", so no row is marked.
                foreach (var o in list)
                    if ((string)o["lastPlayed"] == newest.ToString("o")) { o["newest"] = true; break; }
            }
            catch (Exception ex) { Core.Log.Error("[test] reading the save list failed: " + ex.Message); }
            return list;
        }

        /// <summary>
        /// Tests <paramref name="npcId"/> of the open project in the save in <paramref name="slot"/>.
        /// A replacing NPC is met as the NPC it replaces.
        /// </summary>
        internal static JObject Start(int slot, string npcId)
        {
            var s = EditorHost.Session;
            if (s == null) return Calls.Fail("no_project");
            // Slots are numbered from 1, so 0 or less means no save was chosen.
            if (slot <= 0) return Calls.Fail("no_save");
            if (string.IsNullOrEmpty(npcId) || s.Project.FindNpc(npcId) == null)
                return Calls.Fail("npc_not_found");

            // Never test a stale pack: the session is written before it is installed.
            if (!s.Flush()) return Calls.Fail("save_failed");
            // Installed into the active packs root, so the pack loads with the restarted save.
            var install = Installer.Install(s.Project, GameData.PacksRoot, GameData.KnownNpcs());
            if (!install.ok)
            {
                Core.Log.Warning($"[test] not started: install answered {install.code} ({install.text}).");
                return Calls.Fail(install.code ?? "install_failed");
            }
            // The release report is not shown here; the test goes on either way.
            TemplatesBridge.ReleaseOthers(s.Project);

            // Looked up again because npcId may be replaced below. The marker then names the
            // vanilla NPC.
            var replaces = PackProject.ReplacesOf(s.Project.FindNpc(npcId));
            if (replaces != null)
            {
                Core.Log.Msg($"[test] '{npcId}' replaces '{replaces}' - the test meets that NPC.");
                npcId = replaces;
            }

            var write = GameData.PersonnelMethod(MarkerApi, "Write");
            var restart = GameData.PersonnelMethod(MarkerApi, "RestartGame");
            // Both are checked before the marker is written, so a marker is never left without a
            // way to restart.
            if (write == null || restart == null) return Calls.Fail("personnel_missing");

            try
            {
                var written = write.Invoke(null, new object[] { slot, npcId });
                // Anything but a boolean true counts as failure.
                if (!(written is bool ok && ok)) return Calls.Fail("marker_failed");
                Core.Log.Msg($"[test] '{s.Project.Folder}' installed, marker for save {slot} and NPC '{npcId}' written - restarting.");
                // The detail view leaves before the game restarts.
                EditorHost.CloseProject();
                var restarted = restart.Invoke(null, null);
                if (!(restarted is bool done && done)) return Calls.Fail("restart_failed");
                return new JObject { ["ok"] = true };
            }
            catch (Exception ex)
            {
                // Invoke wraps thrown exceptions in a TargetInvocationException, so the inner
                // message is the one that explains the failure.
                Core.Log.Error("[test] starting the test failed: " + (ex.InnerException?.Message ?? ex.Message));
                return Calls.Fail("restart_failed");
            }
        }
    }
}
