/*
 * Drives the editor through EditorCall on the shared TestGame harness to check personnel features:
 * game NPCs used as templates, replacement of vanilla NPCs, test-run launches, and the export,
 * import, remix and takeover of cards. Several tests first reach a loaded save by switching from
 * the Menu scene to the Main scene, because template data is only checked after that switch. Card
 * export is asynchronous. The call answers pending, and the result arrives later as a
 * cards.exported event, so Export takes the event count before the call and waits for an event
 * after that mark. Files written by one step, such as exported card files, are fed into later
 * calls of the same test.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Personify.Editor;
using Personify.Project;
using Xunit;
using static Personify.Tests.TestGame;

namespace Personify.Tests
{
    public class PersonnelTests
    {
        /// <summary>
        /// Personnel data sits under the game's user data folder. launch.json, the installed packs
        /// and the card import folder are all read from here.
        /// </summary>
        private static string PersonnelDir => Path.Combine(Game.UserData, "Personnel");
        /// <summary>
        /// Exported card files and their index.json sit below the mod's root, not under the user
        /// data folder.
        /// </summary>
        private static string CardsDir => Path.Combine(Paths.Root, "Cards");

        /// <summary>
        /// Going to the menu and then back into Main reproduces a save load. The template list
        /// reports personnelReady only in that state.
        /// </summary>
        private static void SaveLoaded() { Run("scene Menu"); Run("scene Main"); }

        /// <summary>
        /// Adds an NPC with the "menu" look to the project that is currently open and returns the
        /// new id from the reply's added field. A project must already be open.
        /// </summary>
        private static string Add(string name) => (string)EditorCall("npc.add", new JObject { ["name"] = name, ["look"] = "menu" }.ToString())["added"];

        /// <summary>Exports the NPC's card and answers the cards.exported event.</summary>
        private static JToken Export(string id)
        {
            // The mark is taken before the call, so an event left by an earlier export cannot be
            // mistaken for this one.
            int mark = EventCount;
            Assert.True((bool)EditorCall("cards.export", id)["pending"]);
            return WaitForEvent("cards.exported", mark);
        }

        [Fact]
        public void TemplatesComeFromTheGamesNpcsOnASaveLoad()
        {
            SaveLoaded();
            var list = EditorCall("templates.list");
            Assert.True((bool)list["available"] && (bool)list["personnelReady"]);
            // Exactly these three ids come back, in this order. officer_bailey stays in the list
            // but carries a blocked reason instead of being left out.
            Assert.Equal(new[] { "jessi_waters", "kyle_cooley", "officer_bailey" }, list["npcs"].Select(n => (string)n["id"]));
            Assert.Equal("officers are run by the police station", (string)list["npcs"][2]["blocked"]);
            // The world catalog on disk records a role and a source for the same NPCs, for example
            // customer and vanilla for kyle_cooley.
            var catalog = JObject.Parse(File.ReadAllText(Path.Combine(Paths.Root, "World", "npcs.json")));
            Assert.Contains(catalog["npcs"], n => (string)n["id"] == "kyle_cooley" && (string)n["role"] == "customer" && (string)n["source"] == "vanilla");

            // Replacing a blocked NPC answers an error code together with the same reason text
            // that the list showed.
            var blocked = EditorCall("templates.editVanilla", "officer_bailey");
            Assert.Equal(("replace_blocked", "officers are run by the police station"), ((string)blocked["error"], (string)blocked["text"]));
            // Editing a vanilla NPC creates a new project folder. Its single NPC points at the
            // original through replaces and starts from the original's appearance.
            string edit = (string)EditorCall("templates.editVanilla", "jessi_waters")["folder"];
            var replacing = ProjectFiles.Load(edit, false).Npcs[0];
            Assert.Equal("jessi_waters", (string)replacing["replaces"]);
            Assert.Equal("Avatar/Hair/Bob", (string)replacing["appearance"]["hairPath"]);
            // After install and a fresh save load, replacedBy on the first entry (jessi_waters)
            // starts with the installed pack name and a slash.
            EditorCall("projects.open", edit);
            EditorCall("install");
            SaveLoaded();
            Assert.StartsWith(Installer.InstallName(ProjectFiles.Load(edit, false)) + "/", (string)EditorCall("templates.list")["npcs"][0]["replacedBy"]);

            // A new project made from a template also copies the role data, here the customer
            // block of a customer NPC.
            string copy = (string)EditorCall("templates.newProject", "{\"id\":\"kyle_cooley\",\"name\":\"Kyle Two\"}")["folder"];
            Assert.NotNull(ProjectFiles.Load(copy, false).Npcs[0]["customer"]);
            EditorCall("projects.open", copy);
            // npc.add with a template copies the template's appearance into the new NPC, which is
            // appended last. An unknown template id is answered with template_missing.
            var added = EditorCall("npc.add", "{\"name\":\"Kid\",\"template\":\"kyle_cooley\"}");
            Assert.Equal("Avatar/Hair/Buzzcut", (string)added["project"]["npcs"].Last()["appearance"]["hairPath"]);
            Assert.Equal("template_missing", (string)EditorCall("npc.add", "{\"name\":\"No\",\"template\":\"nobody\"}")["error"]);
        }

        [Fact]
        public void ATestRunInstallsMarksTheLaunchAndRestarts()
        {
            // The save list gives each save's organisation name in slot order, and exactly one
            // save is marked newest.
            var saves = EditorCall("test.saves");
            Assert.Equal(new[] { "Westside Crew", "Night Shift" }, saves.Select(s => (string)s["org"]));
            Assert.Single(saves, s => (bool?)s["newest"] == true);

            OpenNew("Test Run");
            string id = Add("Runner");
            // Slot 0 has no save behind it, so the call fails with no_save before anything
            // launches. With slot 1, the unknown NPC id gives npc_not_found instead.
            Assert.Equal("no_save", (string)EditorCall("test.start", $"{{\"slot\":0,\"npcId\":\"{id}\"}}")["error"]);
            Assert.Equal("npc_not_found", (string)EditorCall("test.start", "{\"slot\":1,\"npcId\":\"nobody\"}")["error"]);
            // A successful start writes launch.json with the slot and NPC id, installs the open
            // project as a pack under its project name, asks the application to quit and closes
            // the project, so a later undo finds no_project.
            Assert.True((bool)EditorCall("test.start", $"{{\"slot\":2,\"npcId\":\"{id}\"}}")["ok"]);
            var marker = JObject.Parse(File.ReadAllText(Path.Combine(PersonnelDir, "launch.json")));
            Assert.Equal((2, id), ((int)marker["slot"], (string)marker["npcId"]));
            Assert.True(Directory.Exists(Path.Combine(PersonnelDir, "Packs", "Test Run")));
            Assert.True(UnityEngine.Application.QuitRequested);
            Assert.Equal("no_project", (string)EditorCall("project.undo")["error"]);
        }

        [Fact]
        public void CardsAreExportedListedImportedAndRemoved()
        {
            Run("scene Menu");
            OpenNew("Card Crew", "Tess");
            string id = Add("Cardy");
            var exported = Export(id);
            Assert.True((bool)exported["ok"]);
            string code = (string)exported["code"], file = (string)exported["file"];
            Assert.Equal(id, (string)exported["npcId"]);
            Assert.True(File.Exists(Path.Combine(CardsDir, file)));
            // index.json keys each export by the project name, a slash and the NPC id, and stores
            // the card code under that key.
            Assert.Equal(code, (string)JObject.Parse(File.ReadAllText(Path.Combine(CardsDir, "index.json")))["Card Crew/" + id]["code"]);
            // Exporting the same NPC a second time gives back the same code, so a code stays fixed
            // for a given project and NPC.
            Assert.Equal(code, (string)Export(id)["code"]);
            Assert.Contains(EditorCall("cards.exports"), c => (string)c["code"] == code && ((string)c["url"]).StartsWith("s1://cardfile-"));
            Assert.Equal(Path.Combine(PersonnelDir, "CardImport"), (string)EditorCall("cards.folders")["import"]);

            // A path outside the card folders is refused with not_allowed, while a file taken from
            // CardsDir imports.
            Assert.Equal("not_allowed", (string)EditorCall("cards.import", "/etc/hostname")["error"]);
            var imported = EditorCall("cards.import", Path.Combine(CardsDir, file));
            // An import only takes effect after a restart, which the reply reports as
            // pendingRestart. The card goes into the shared Cards pack, whose manifest stores the
            // code under extensions.card and the portrait inside a folder named after the code.
            Assert.Equal(("Cardy", true), ((string)imported["name"], (bool)imported["pendingRestart"]));
            Assert.Contains(EditorCall("cards.installed"), c => (string)c["code"] == code);
            var cards = JObject.Parse(File.ReadAllText(Path.Combine(PersonnelDir, "Packs", "Cards", "manifest.json")));
            Assert.Contains(cards["npcs"], n => (string)n["extensions"]["card"]["code"] == code && (string)n["portrait"] == code + "/portrait.png");

            // Opening the export folder passes the folder's file URI to the application, and
            // Application.Opened records it.
            Assert.True((bool)EditorCall("cards.openFolder", "export")["ok"]);
            Assert.Equal(new Uri(CardsDir).AbsoluteUri, UnityEngine.Application.Opened.Last());
            // The answer of remove depends on state: a second remove of the same code reports ok
            // as false.
            Assert.True((bool)EditorCall("cards.remove", code)["ok"]);
            Assert.DoesNotContain(EditorCall("cards.installed"), c => (string)c["code"] == code);
            Assert.False((bool)EditorCall("cards.remove", code)["ok"]);
        }

        [Fact]
        public void ACardFileOrAnInstalledCardBecomesANewProject()
        {
            Run("scene Menu");
            OpenNew("Remix Crew", "Ria");
            string id = Add("Remy");
            string file = Path.Combine(CardsDir, (string)Export(id)["file"]);
            // Remixing a card file makes a new project. Its NPC keeps the card's name, records the
            // source code under personify.remixOf and has its portrait copied into the project
            // folder.
            var remix = EditorCall("cards.remix", file);
            var npc = ProjectFiles.Load((string)remix["folder"], false).Npcs[0];
            Assert.Equal("Remy", (string)npc["name"]);
            Assert.False(string.IsNullOrEmpty((string)npc["personify"]["remixOf"]["code"]));
            Assert.True(File.Exists(Path.Combine(ProjectFiles.ProjectDir((string)remix["folder"]), (string)npc["portrait"])));
            // A valid PNG that holds no card data is answered with not_a_card, so the check looks
            // at the content and not at the file type.
            string plain = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
            File.WriteAllBytes(plain, UnityEngine.ImageConversion.EncodeToPNG(UnityEngine.Texture2D.Filled(4, 4, new UnityEngine.Color32(1, 2, 3, 255))));
            Assert.Equal("not_a_card", (string)EditorCall("cards.remix", plain)["error"]);

            string code = (string)EditorCall("cards.import", file)["code"];
            // Remixing an installed card by its code drops the extensions block that the Cards
            // pack stores. A code containing path characters gets not_a_card.
            var fromInstalled = EditorCall("cards.remixInstalled", code);
            var copy = ProjectFiles.Load((string)fromInstalled["folder"], false).Npcs[0];
            Assert.Equal(code, (string)copy["personify"]["remixOf"]["code"]);
            Assert.Null(copy["extensions"]);
            Assert.Equal("not_a_card", (string)EditorCall("cards.remixInstalled", "../x")["error"]);
            // Removing the card keeps it out of the shared Cards pack for the other tests.
            EditorCall("cards.remove", code);
        }

        [Fact]
        public void ACardTargetIsSetAndAnInstallTakesItOverFromOtherPacks()
        {
            SaveLoaded();
            Run("scene Menu");
            OpenNew("Target Crew");
            string code = (string)EditorCall("cards.import", Path.Combine(CardsDir, (string)Export(Add("Tara"))["file"]))["code"];
            // Setting a target uses the same block rule as vanilla replacement, and an unknown
            // code gives card_not_found.
            Assert.Equal("replace_blocked", (string)EditorCall("cards.setTarget", $"{{\"code\":\"{code}\",\"target\":\"officer_bailey\"}}")["error"]);
            Assert.Equal("card_not_found", (string)EditorCall("cards.setTarget", "{\"code\":\"NOCARD\",\"target\":\"kyle_cooley\"}")["error"]);
            Assert.True((bool)EditorCall("cards.setTarget", $"{{\"code\":\"{code}\",\"target\":\"kyle_cooley\"}}")["ok"]);
            Assert.Contains(EditorCall("cards.installed"), c => (string)c["code"] == code && (string)c["target"] == "kyle_cooley");

            OpenNew("Kyle Takeover");
            string kyle = Add("New Kyle");
            // A second project's NPC is set to replace kyle_cooley, the same target the card
            // holds.
            EditorCall("project.set", new JObject { ["ids"] = new JArray(kyle), ["path"] = "replaces", ["value"] = "kyle_cooley" }.ToString());
            // The install reports the Cards pack as superseded for that target and clears the
            // card's target to null, instead of keeping both replacements.
            var install = EditorCall("install");
            Assert.Contains(install["superseded"], s => (string)s["pack"] == "Cards" && (string)s["target"] == "kyle_cooley");
            Assert.Contains(EditorCall("cards.installed"), c => (string)c["code"] == code && c["target"].Type == JTokenType.Null);
            EditorCall("cards.remove", code);
            EditorCall("uninstall");
        }
    }
}
