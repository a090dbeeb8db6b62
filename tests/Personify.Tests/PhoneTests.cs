/*
 * Checks the in-game phone commands. Phone is called with a text argument that is either a project
 * folder, or a folder and an NPC id joined by a backslash and n. Tests change PhoneProject on disk
 * with ProjectFiles and read it back through Npc, so the phone and the editor work on the same
 * project files. Commands that depend on the world (spawn, step, jump, look) need a loaded save,
 * which InSave sets up by going to the Menu scene and then to Main.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Personify.Editor;
using Personify.Project;
using Xunit;
using static Personify.Tests.TestGame;

namespace Personify.Tests
{
    public class PhoneTests
    {
        /// <summary>
        /// Each argument is the project folder, a backslash and n, then the NPC id. These two name
        /// phone_kyle and phone_zed.
        /// </summary>
        private const string Kyle = PhoneProject + "\\nphone_kyle", Zed = PhoneProject + "\\nphone_zed";

        private static JObject Npc(string id) => ProjectFiles.Load(PhoneProject, false).FindNpc(id);

        private static void InSave() { Game.Execute("scene Menu"); Run("scene Main"); }

        [Fact]
        public void ThePhoneOpensAtTheLaunchMarkerThenAtTheLastChoice()
        {
            _ = Game;
            Assert.Equal(PhoneProject, (string)PhoneAtBoot["last"]["project"]);
            Assert.Equal("phone_kyle", (string)PhoneAtBoot["last"]["npc"]);
            // Phone strings are looked up with their English text as the key.
            Assert.Equal("Set start point", (string)PhoneAtBoot["strings"]["Set start point"]);

            Assert.Contains(Phone("phone.projects")["projects"], p => (string)p["folder"] == PhoneProject);
            Assert.Equal(new[] { "phone_kyle", "phone_zed" }, Phone("phone.npcs", PhoneProject)["npcs"].Select(n => (string)n["id"]));
            // Opening an NPC stores it as the last choice in phone.json under the mod root, and
            // phone.init then reports that choice.
            var zed = Phone("phone.npc", Zed);
            Assert.True((bool)zed["ok"]);
            Assert.Equal("Zed", (string)zed["npc"]["name"]);

            var kept = JObject.Parse(File.ReadAllText(Path.Combine(Paths.Root, "phone.json")));
            Assert.Equal("phone_zed", (string)kept["npc"]);
            Assert.Equal("phone_zed", (string)Phone("phone.init")["last"]["npc"]);
        }

        [Fact]
        public void SetStartPointWritesWherePlayerStandsOnlyInASave()
        {
            Run("scene Menu");
            // Outside a save the command only answers a message asking the player to load one.
            Assert.Equal("Load into a save first.", (string)Phone("phone.spawn", Zed)["msg"]);

            InSave();
            // The command takes x, y, z and a rotation. spawn stores x, z and rotationY, plus the
            // name of the region at that point.
            Run("player 30 0.5 -100 45");
            var r = Phone("phone.spawn", Zed);
            Assert.Equal("Start point set in Docks.", (string)r["msg"]);
            var spawn = Npc("phone_zed")["spawn"];
            Assert.Equal(30.0, (double)spawn["x"]);
            Assert.Equal(-100.0, (double)spawn["z"]);
            Assert.Equal(45.0, (double)spawn["rotationY"]);
            Assert.Equal("Docks", (string)spawn["region"]);
        }

        [Fact]
        public void StepsAreRecordedSortedAndUndoneOnlyWhileUnchanged()
        {
            InSave();
            // Each step takes the player's position and the game clock, so time 1430 is read as
            // 14:30.
            Run("player -20 0.5 30");
            Run("time 1430");
            Assert.Equal("Step 1 added at 14:30.", (string)Phone("phone.step", Kyle)["msg"]);
            // The earlier time is sorted in front of the existing step, so it is also reported as
            // step 1 and the schedule stays in time order.
            Run("time 0805");
            Assert.Equal("Step 1 added at 08:05.", (string)Phone("phone.step", Kyle)["msg"]);
            var steps = (JArray)Npc("phone_kyle")["schedule"];
            Assert.Equal(new[] { "08:05", "14:30" }, steps.Select(s => (string)s["time"]));
            Assert.Equal("walkTo", (string)steps[0]["type"]);
            Assert.Equal(new[] { -20.0, 0.5, 30.0 }, steps[0]["position"].Select(v => (double)v));

            // Undo removes the step that was recorded last, the 08:05 one, and not the last step
            // in time order.
            Assert.Equal("Last step removed.", (string)Phone("phone.undo", Kyle)["msg"]);
            Assert.Equal(new[] { "14:30" }, Npc("phone_kyle")["schedule"].Select(s => (string)s["time"]));

            // The 14:30 step is edited in the editor meanwhile.
            var p = ProjectFiles.Load(PhoneProject, false);
            p.FindNpc("phone_kyle")["schedule"][0]["time"] = "15:00";
            ProjectFiles.Save(p);
            // Once the recorded step has changed on disk, undo refuses to delete an entry that no
            // longer matches. The record is dropped as well, so a further undo has nothing left to
            // remove.
            var r = Phone("phone.undo", Kyle);
            Assert.False((bool)r["ok"]);
            Assert.Equal("That step was already changed elsewhere.", (string)r["msg"]);
            Assert.Equal("No recorded step to remove.", (string)Phone("phone.undo", Kyle)["msg"]);
        }

        [Fact]
        public void JumpPutsThePlayerNextToTheLiveNpc()
        {
            InSave();
            // The player starts far away, and the jump lands at the live NPC's spot, here x -60
            // and z 48.
            Run("player 100 0.5 100");
            var r = Phone("phone.jump", Kyle);
            Assert.Equal("Jumped to Kyle.", (string)r["msg"]);
            var pos = Il2CppScheduleOne.PlayerScripts.Player.Local.transform.position;
            Assert.Equal((-60f, 48f), (pos.x, pos.z));

            // phone_zed has no live counterpart in the world, so the jump fails with a message.
            r = Phone("phone.jump", Zed);
            Assert.False((bool)r["ok"]);
            Assert.Equal("Zed is not in this world.", (string)r["msg"]);
        }

        [Fact]
        public void ApplyLookInstallsThePackAndPutsTheLookOnTheLiveNpc()
        {
            var p = ProjectFiles.Load(PhoneProject, false);
            // The look is taken from the appearance saved on disk. The project is installed as a
            // pack under a folder named after it, and the avatar is set on kyle_cooley, the live
            // counterpart of phone_kyle.
            p.FindNpc("phone_kyle")["appearance"] = JObject.Parse("{\"hairPath\":\"Avatar/Hair/Bob\",\"skinColor\":\"#6B4630\"}");
            ProjectFiles.Save(p);
            InSave();
            var r = Phone("phone.look", Kyle);
            Assert.Equal("Look applied.", (string)r["msg"]);
            var installed = JObject.Parse(File.ReadAllText(Path.Combine(Game.UserData, "Personnel", "Packs", PhoneProject, "manifest.json")));
            Assert.Contains(installed["npcs"], n => (string)n["id"] == "phone_kyle");
            var kyle = Il2CppScheduleOne.NPCs.NPCManager.NPCRegistry.Single(n => n.ID == "kyle_cooley");
            Assert.Equal("Avatar/Hair/Bob", kyle.Avatar.CurrentSettings.HairPath);

            // For an NPC that is absent from the world the install still happens, and ok stays
            // true.
            r = Phone("phone.look", Zed);
            Assert.True((bool)r["ok"]);
            Assert.Equal("Installed. Zed is not in this world.", (string)r["msg"]);
        }

        [Fact]
        public void ABadArgumentIsAnsweredWithItsMessage()
        {
            // A bare project folder without the separator yields NPC not found, and ".." as the
            // folder yields Project not found.
            Assert.Equal("NPC not found.", (string)Phone("phone.npc", PhoneProject)["msg"]);
            Assert.Equal("Project not found.", (string)Phone("phone.npc", "..\\nphone_kyle")["msg"]);
            Assert.Equal("NPC not found.", (string)Phone("phone.npc", PhoneProject + "\\nnobody")["msg"]);
        }
    }
}
