/*
 * Exercises the editor's project jobs: importing zips, installed packs and old-format projects;
 * editing with undo, redo, autosave and lint; history readings and restore; NPC operations;
 * install, publish and uninstall; the pack list; and the world views. Each call is checked both in
 * its reply and in the files on disk, which OnDisk reads back. Autosave and history writes happen
 * over frames, so the tests advance the game with "frames N" before reading the disk.
 * CapturedWorld loads a save and runs 400 frames, and the lint and world tests call it before they
 * rely on world data.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json.Linq;
using Personify.Editor;
using Personify.Editor.World;
using Personify.Project;
using Sideload.Api;
using Xunit;
using static Personify.Tests.TestGame;

namespace Personify.Tests
{
    public class ProjectJobsTests
    {
        private static string PacksRoot => Path.Combine(Game.UserData, "Personnel", "Packs");

        /// <summary>
        /// Reads a project's manifest.json straight from disk instead of the editor's state in
        /// memory, so it shows only what has been saved.
        /// </summary>
        private static JObject OnDisk(string folder) => JObject.Parse(File.ReadAllText(Path.Combine(ProjectFiles.ProjectDir(folder), "manifest.json")));

        /// <summary>
        /// A null role is sent as a null property, while a role such as dealer adds that role's
        /// block to the NPC.
        /// </summary>
        private static string Add(string name, string role = null) =>
            (string)EditorCall("npc.add", new JObject { ["name"] = name, ["role"] = role }.ToString())["added"];

        private static void CapturedWorld() { Run("scene Menu"); Run("scene Main"); Run("frames 400"); }

        [Fact]
        public void ZipsInstalledPacksAndOneXProjectsBecomeProjects()
        {
            Directory.CreateDirectory(Paths.Import);
            string zip = Path.Combine(Paths.Import, "Zipped.zip");
            // ZipFile.Open in Create mode throws on a file that already exists, so a zip left by
            // an earlier run is deleted first.
            File.Delete(zip);
            // The zip holds one folder with a manifest inside, which is the same layout an
            // installed pack has.
            using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
                using (var w = new StreamWriter(z.CreateEntry("Zipped/manifest.json").Open()))
                    w.Write("{\"name\":\"Zipped Pack\",\"npcs\":[{\"id\":\"zip_amy\",\"name\":\"Amy\"}]}");
            string pack = Path.Combine(PacksRoot, "Found");
            Directory.CreateDirectory(pack);
            File.WriteAllText(Path.Combine(pack, "manifest.json"), "{\"name\":\"Found Pack\",\"npcs\":[{\"id\":\"found_bo\",\"name\":\"Bo\"}]}");

            // Both sources are offered with a kind: zip for the archive and installed for the pack
            // folder.
            var importable = EditorCall("projects.importable");
            Assert.Contains(importable, i => (string)i["path"] == zip && (string)i["kind"] == "zip");
            Assert.Contains(importable, i => (string)i["path"] == pack && (string)i["kind"] == "installed");
            var fromZip = EditorCall("projects.import", zip);
            Assert.Equal("Amy", (string)OnDisk((string)fromZip["folders"][0])["npcs"][0]["name"]);
            // A project imported from an installed pack keeps the pack folder name under
            // personify.installedAs. A path such as /etc gives import_failed.
            var fromPack = (string)EditorCall("projects.import", pack)["folders"][0];
            Assert.Equal("Found", (string)OnDisk(fromPack)["personify"]["installedAs"]);
            Assert.Equal("import_failed", (string)EditorCall("projects.import", "/etc")["error"]);

            string legacy = ProjectFiles.ProjectDir("Legacy Crew");
            Directory.CreateDirectory(legacy);
            // This is the older layout: a project.json with capitalised keys and NPCs that have no
            // ids.
            File.WriteAllText(Path.Combine(legacy, "project.json"), "{\"Name\":\"Legacy Crew\",\"Author\":\"Old Me\",\"Npcs\":[{\"Name\":\"Vera\",\"Appearance\":{\"HairPath\":\"Avatar/Hair/Bob\"}}]}");
            // Opening it converts the project. The id is built from the project and NPC names as
            // legacy_crew_vera, the keys become camel case, and project.json moves into .personify
            // as project.v1.json.
            var state = EditorCall("projects.open", "Legacy Crew");
            Assert.Equal("legacy_crew_vera", (string)state["project"]["npcs"][0]["id"]);
            Assert.Equal("Avatar/Hair/Bob", (string)state["project"]["npcs"][0]["appearance"]["hairPath"]);
            Assert.False(File.Exists(Path.Combine(legacy, "project.json")));
            Assert.True(File.Exists(Path.Combine(legacy, ".personify", "project.v1.json")));
        }

        [Fact]
        public void EditsAreUndoneRedoneAutosavedAndLinted()
        {
            CapturedWorld();
            string folder = OpenNew("Edit Crew");
            string id = Add("Eve");
            // The add gets time to autosave before the edit, so the disk still shows Eve.
            Run("frames 60");

            var reply = EditorCall("project.set", new JObject { ["ids"] = new JArray(id), ["path"] = "name", ["value"] = "Evelyn" }.ToString());
            Assert.True((bool)reply["canUndo"]);
            // Ten frames are too few for the autosave, so the disk still holds the old name. Sixty
            // more frames later it holds the new one.
            Run("frames 10");
            Assert.Equal("Eve", (string)OnDisk(folder)["npcs"][0]["name"]);
            Run("frames 60");
            Assert.Equal("Evelyn", (string)OnDisk(folder)["npcs"][0]["name"]);

            // Undo and redo answer the whole project state. After the only undone edit is redone,
            // canRedo is false.
            Assert.Equal("Eve", (string)EditorCall("project.undo")["project"]["npcs"][0]["name"]);
            var redone = EditorCall("project.redo");
            Assert.Equal("Evelyn", (string)redone["project"]["npcs"][0]["name"]);
            Assert.False((bool)redone["canRedo"]);

            // Times are written without a colon. The lint checks each seat set and building
            // against the captured world and reports the step index with every problem.
            var steps = JArray.Parse("[{\"type\":\"sit\",\"time\":\"0900\",\"seatSet\":\"Throne\"},{\"type\":\"sit\",\"time\":\"0930\",\"seatSet\":\"Bench\"}," +
                "{\"type\":\"stayInBuilding\",\"time\":\"1000\",\"building\":\"Castle\"},{\"type\":\"stayInBuilding\",\"time\":\"1100\",\"building\":\"Warehouse\"}]");
            var problems = EditorCall("project.set", new JObject { ["ids"] = new JArray(id), ["path"] = "schedule", ["value"] = steps }.ToString())["problems"];
            // Throne and Castle are unknown, Warehouse exists but has no door, and Bench passes.
            Assert.Contains(problems, p => (string)p["code"] == "seat_missing" && (string)p["arg"] == "Throne" && (int)p["step"] == 0);
            Assert.Contains(problems, p => (string)p["code"] == "building_missing" && (string)p["arg"] == "Castle" && (int)p["step"] == 2);
            Assert.Contains(problems, p => (string)p["code"] == "building_no_door" && (string)p["arg"] == "Warehouse");
            Assert.DoesNotContain(problems, p => (string)p["arg"] == "Bench");

            // Unsetting the schedule removes it, so the lint stops reporting schedule problems,
            // and after the autosave the key is gone from disk.
            Assert.DoesNotContain(EditorCall("project.unset", new JObject { ["ids"] = new JArray(id), ["path"] = "schedule" }.ToString())["problems"],
                p => (string)p["code"] == "seat_missing");
            Run("frames 60");
            Assert.Null(OnDisk(folder)["npcs"][0]["schedule"]);

            // Entries of the wrong shape are passed over, and the lint still answers.
            JToken Lint(string path, JToken value) =>
                EditorCall("project.set", new JObject { ["ids"] = new JArray(id), ["path"] = path, ["value"] = value }.ToString())["problems"];
            // Each case puts a value of an unexpected type into a field that the lint reads. Only
            // the name given as an object yields a problem.
            Assert.Empty(Lint("relationships.connections", new JArray(new JObject())));
            Assert.Empty(Lint("appearance.faceLayers", new JArray("face.png")));
            Assert.Empty(Lint("supplier", new JObject { ["items"] = new JArray("ogkushseed") }));
            Assert.Empty(Lint("spawn", "here"));
            Assert.Empty(Lint("spawn", new JObject { ["physical"] = "yes" }));
            Assert.Contains(Lint("name", new JObject()), p => (string)p["code"] == "npc_name_missing");
        }

        [Fact]
        public void HistoryListsReadingsAndRestoreGoesBack()
        {
            string folder = OpenNew("History Crew");
            Add("One");
            Run("frames 60");
            // History readings are stored in .personify/history as one file per reading, named by
            // its id.
            var first = EditorCall("project.history").Single();
            // An hour passes before the next edit, so it files a reading of its own.
            string file = Path.Combine(ProjectFiles.ProjectDir(folder), ".personify", "history", (string)first["id"] + ".json");
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddHours(-1));
            Add("Two");
            Run("frames 60");

            var history = EditorCall("project.history");
            // Readings are listed newest first: the one with two NPCs, then the first reading with
            // one NPC.
            Assert.Equal(new[] { 2, 1 }, history.Select(h => (int)h["npcs"]));
            // Restore brings back the one-NPC state, both in the reply and on disk.
            var restored = EditorCall("project.restore", (string)first["id"]);
            Assert.True((bool)restored["ok"]);
            Assert.Single(restored["project"]["npcs"]);
            Assert.Single(OnDisk(folder)["npcs"]);
            // The state before the restore keeps its reading when the editing goes on.
            Add("Three");
            Run("frames 60");
            // There are now four readings, and the oldest one, with a single NPC, stays last. An
            // id that names no reading gives restore_failed.
            Assert.Equal(new[] { 2, 2, 2, 1 }, EditorCall("project.history").Select(h => (int)h["npcs"]));
            Assert.Equal("restore_failed", (string)EditorCall("project.restore", "19990101-000000-000")["error"]);
        }

        [Fact]
        public void NpcsAreAddedRemovedDuplicatedGivenRolesAndLooks()
        {
            OpenNew("Npc Crew");
            string plain = Add("Pat");
            string dealer = Add("Dee", "dealer");
            // Duplicating also copies the role block, so the copy of the dealer has a dealer block
            // too.
            var state = EditorCall("npc.duplicate", new JObject { ["id"] = dealer }.ToString());
            string copy = (string)state["added"];
            Assert.Equal(3, state["project"]["npcs"].Count());
            Assert.NotNull(state["project"]["npcs"].First(n => (string)n["id"] == copy)["dealer"]);

            // An unknown role name is refused with role_unknown, while police adds a police block.
            Assert.Equal("role_unknown", (string)EditorCall("npc.setRole", new JObject { ["ids"] = new JArray(plain), ["role"] = "pirate" }.ToString())["error"]);
            state = EditorCall("npc.setRole", new JObject { ["ids"] = new JArray(plain), ["role"] = "police" }.ToString());
            Assert.NotNull(state["project"]["npcs"].First(n => (string)n["id"] == plain)["police"]);

            var before = state["project"]["npcs"].First(n => (string)n["id"] == plain)["appearance"].ToString();
            // The two appearances are compared as JSON text to show that randomLook changed them.
            state = EditorCall("npc.randomLook", new JObject { ["id"] = plain }.ToString());
            Assert.NotEqual(before, state["project"]["npcs"].First(n => (string)n["id"] == plain)["appearance"].ToString());
            Assert.Equal("npc_not_found", (string)EditorCall("npc.randomLook", "{\"id\":\"nobody\"}")["error"]);

            // Several ids can be removed in one call. The duplicate and its source go, and Pat
            // stays.
            state = EditorCall("npc.remove", new JObject { ["ids"] = new JArray(dealer, copy) }.ToString());
            Assert.Equal(new[] { plain }, state["project"]["npcs"].Select(n => (string)n["id"]));
        }

        [Fact]
        public void InstallUninstallAndPublishWriteThePackAndTheZip()
        {
            string folder = OpenNew("Ship Crew");
            // Installing a project that has no NPCs is refused with the code blocked.
            var blocked = EditorCall("install");
            Assert.False((bool)blocked["ok"]);
            Assert.Equal("blocked", (string)blocked["code"]);

            Add("Sam");
            var installed = EditorCall("install");
            Assert.True((bool)installed["ok"]);
            Assert.Equal("installed", (string)installed["install"]);
            // The pack folder name comes from Installer.InstallName for the project as saved.
            string pack = Path.Combine(PacksRoot, Installer.InstallName(ProjectFiles.Load(folder, false)));
            Assert.Equal("Sam", (string)JObject.Parse(File.ReadAllText(Path.Combine(pack, "manifest.json")))["npcs"][0]["name"]);

            var published = EditorCall("publish");
            Assert.Equal("published", (string)published["code"]);
            // Publish writes its file under Paths.Exports and returns that path.
            Assert.StartsWith(Paths.Exports, (string)published["path"]);
            Assert.True(File.Exists((string)published["path"]));

            Assert.True((bool)EditorCall("uninstall")["ok"]);
            Assert.False(Directory.Exists(pack));
        }

        [Fact]
        public void PacksAreListedSwitchedAndRemoved()
        {
            OpenNew("Pack Crew");
            Add("Pia");
            EditorCall("install");
            // The pack list marks packs built from one of the projects through ownProject, and a
            // freshly installed pack is enabled.
            var card = EditorCall("packs.list").First(c => (string)c["ownProject"] == "Pack Crew");
            string folder = (string)card["folder"];
            Assert.True((bool)card["enabled"]);

            Assert.True((bool)EditorCall("packs.toggle", new JObject { ["folder"] = folder, ["enabled"] = false }.ToString())["ok"]);
            Assert.False((bool)EditorCall("packs.list").First(c => (string)c["folder"] == folder)["enabled"]);
            // A folder of ".." is refused as bad_folder, and removing the same pack twice gives
            // not_found the second time.
            Assert.Equal("bad_folder", (string)EditorCall("packs.toggle", "{\"folder\":\"..\",\"enabled\":true}")["error"]);
            Assert.True((bool)EditorCall("packs.remove", folder)["ok"]);
            Assert.DoesNotContain(EditorCall("packs.list"), c => (string)c["folder"] == folder);
            Assert.Equal("not_found", (string)EditorCall("packs.remove", folder)["error"]);
        }

        [Fact]
        public void WorldViewsComeFromTheCapturedTownAndTheGame()
        {
            CapturedWorld();
            var catalog = EditorCall("catalog.world");
            // The buildings, items and effects all come from the captured world data.
            Assert.Equal(new[] { "Bungalow", "Motel Room", "Warehouse" }, catalog["buildings"].Select(b => (string)b));
            Assert.Contains(catalog["items"], i => (string)i["id"] == "ogkush");
            Assert.Equal(new[] { "calming", "energizing", "glowing" }, EditorCall("catalog.effects").Select(e => (string)e["id"]));

            var map = EditorCall("world.map");
            Assert.True((bool)map["hasMap"]);
            Assert.Equal("s1://personify-map", (string)map["image"]);
            Assert.Contains(map["places"], p => (string)p["kind"] == "carpark");
            Assert.True(EditorSurface.Images.ContainsKey("personify-map"));

            // A ground lookup returns the height, the region and whether a point given by x and z
            // is walkable. The point at x 60, z 0 is not walkable.
            var ground = EditorCall("world.ground", "{\"x\":10.3,\"z\":-100}");
            Assert.Equal((0.5, "Docks", true), ((double)ground["y"], (string)ground["region"], (bool)ground["walkable"]));
            Assert.False((bool)EditorCall("world.ground", "{\"x\":60,\"z\":0}")["walkable"]);

            // Moving the World folder aside and invalidating the cached data makes lookups answer
            // no_world. The folder is then moved back and the cache invalidated again, so later
            // tests read the data.
            string world = Path.Combine(Paths.Root, "World"), aside = world + ".aside";
            Directory.Move(world, aside);
            WorldData.Invalidate();
            Assert.Equal("no_world", (string)EditorCall("world.ground", "{\"x\":1,\"z\":1}")["error"]);
            Directory.Move(aside, world);
            WorldData.Invalidate();
        }
    }
}
