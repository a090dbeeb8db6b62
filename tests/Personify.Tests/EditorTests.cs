/*
 * Drives the Personify editor through the test game's text commands and editor calls. It checks
 * that the hub lists and launches the editor, and that app.init reports the language, strings,
 * Sideload version, world and expert mode. It checks that leaving the editor, or exiting the game,
 * closes it and hands control back to the hub. It also checks that projects are created, listed,
 * opened and deleted, with the error codes for a blank name, an unknown folder and calls made with
 * no project open.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Personify.Editor.World;
using Personify.Project;
using Sideload.Api;
using Xunit;
using static Personify.Tests.TestGame;

namespace Personify.Tests
{
    public class EditorTests
    {
        [Fact]
        public void TheEditorOpensFromTheHubAndAnswersItsInit()
        {
            Run("exit");
            Assert.Contains("weltenia.personify  Personify - Design and export custom NPC packs. (icon Personify.hub-icon.png)", Run("hub"));
            Assert.Equal("launched weltenia.personify", Run("launch weltenia.personify"));

            var init = EditorCall("app.init");
            Assert.Equal("en", (string)init["lang"]);
            Assert.Equal("Expert mode", (string)init["strings"]["Expert mode"]);
            Assert.Equal("1.4.0", (string)init["sideloadVersion"]);
            // hasWorld is compared with WorldData.Current rather than a fixed value, so this holds
            // whether or not a save is loaded.
            Assert.Equal(WorldData.Current != null, (bool)init["hasWorld"]);
            Assert.False((bool)init["expert"]);
            // "1" turns expert mode on, but "True" turns it off again, so the value is not read
            // with bool.Parse.
            EditorCall("app.setExpert", "1");
            Assert.True((bool)EditorCall("app.init")["expert"]);
            EditorCall("app.setExpert", "True");
            Assert.False((bool)EditorCall("app.init")["expert"]);
        }

        [Fact]
        public void LeavingHandsBackToTheHubAndTheHubsExitClosesTheEditor()
        {
            EditorCall("app.init");
            Assert.True((bool)EditorCall("editor.exit")["ok"]);
            // editor.exit only asks to close: the call target still exists until a frame runs, and
            // the closing and back-in-the-hub lines then come in that order.
            Assert.NotNull(CallTarget.Find("personify-editor"));
            var said = Said("frames 1");
            Assert.Equal(new[] { "[Personify] [editor] closed.", "[Side Hustle] back in the hub." }, said);
            Assert.Null(CallTarget.Find("personify-editor"));
            Assert.Null(SideHustle.API.Running);

            // The editor is reopened to check that the game's own exit also closes it.
            EditorCall("app.init");
            said = Said("exit");
            Assert.Contains("[Personify] [editor] closed.", said);
            Assert.Null(CallTarget.Find("personify-editor"));
        }

        [Fact]
        public void ProjectsAreCreatedListedOpenedAndDeleted()
        {
            // A name of only spaces counts as missing.
            Assert.Equal("name_missing", (string)EditorCall("projects.create", "{\"name\":\"  \"}")["error"]);
            var created = EditorCall("projects.create", "{\"name\":\"Editor Crew\",\"author\":\"Tess\"}");
            string folder = (string)created["folder"];
            Assert.Equal("Editor Crew", folder);
            // A freshly created project is listed as not installed.
            Assert.Contains(EditorCall("projects.list"), p => (string)p["folder"] == folder && (string)p["install"] == "not_installed");

            var state = EditorCall("projects.open", folder);
            Assert.Equal("Editor Crew", (string)state["project"]["name"]);
            Assert.Equal("Tess", (string)state["project"]["manifest"]["author"]);
            // A project without NPCs still opens and reports no_npcs as a problem.
            Assert.Contains(state["problems"], p => (string)p["code"] == "no_npcs");
            Assert.Equal("not_found", (string)EditorCall("projects.open", "Nowhere")["error"]);
            // The project was opened above, yet undo now answers no_project, so the failed open of
            // Nowhere left no project open.
            Assert.Equal("no_project", (string)EditorCall("project.undo")["error"]);

            // The project is reopened first, so this deletes an open project, which removes its
            // folder and leaves nothing open.
            EditorCall("projects.open", folder);
            Assert.True((bool)EditorCall("projects.delete", folder)["ok"]);
            Assert.False(Directory.Exists(ProjectFiles.ProjectDir(folder)));
            Assert.DoesNotContain(EditorCall("projects.list"), p => (string)p["folder"] == folder);
            Assert.Equal("no_project", (string)EditorCall("project.undo")["error"]);
        }
    }
}
