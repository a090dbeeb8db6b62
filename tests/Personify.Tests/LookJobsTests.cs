/*
 * Checks the editor's look tools against the test game. They include the look catalog of the
 * game's hair, layers, tattoos and accessories together with pictures from the Inkorporated folder
 * under UserData, and the choice of a new NPC's look from the menu character, a template, a copy
 * or chance. They also cover the preview avatar and camera following edits, portrait capture, the
 * face wall rendered over several frames, and copying Inkorporated pictures into a project. The
 * helpers write tattoo pictures, add an NPC and pick it out of the returned project state, and
 * find the preview avatar by name.
 */
using System.IO;
using System.Linq;
using Il2CppScheduleOne.AvatarFramework;
using Newtonsoft.Json.Linq;
using Personify.Project;
using Sideload.Api;
using UnityEngine;
using Xunit;
using static Personify.Tests.TestGame;

namespace Personify.Tests
{
    public class LookJobsTests
    {
        private static string InkRoot => Path.Combine(Game.UserData, "Inkorporated");

        /// <summary>
        /// Writes a square PNG of one dark colour to Inkorporated/pack/side/name and returns its
        /// full path; side is the subfolder that the catalog reports as the tattoo's group, such as
        /// face.
        /// </summary>
        private static string Tattoo(string pack, string side, string name, int size)
        {
            string file = Path.Combine(InkRoot, pack, side, name);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, ImageConversion.EncodeToPNG(Texture2D.Filled(size, size, new Color32(20, 20, 40, 255))));
            return file;
        }

        /// <summary>
        /// npc.add answers with the whole project state plus the new NPC's id under "added"; the
        /// helper returns that NPC's JSON from project.npcs.
        /// </summary>
        private static JObject Added(string name, string look)
        {
            var state = EditorCall("npc.add", new JObject { ["name"] = name, ["look"] = look }.ToString());
            return (JObject)state["project"]["npcs"].First(n => (string)n["id"] == (string)state["added"]);
        }

        /// <summary>
        /// The true argument includes inactive objects, and Single throws unless exactly one avatar
        /// is named Personify_Preview.
        /// </summary>
        private static Avatar PreviewAvatar() => Object.FindObjectsOfType<Avatar>(true).Single(a => a.name == "Personify_Preview");

        [Fact]
        public void TheLookCatalogListsTheGamesAssetsAndTheInkorporatedLibrary()
        {
            // An 8-pixel picture in the Skulls pack's face folder, expected below with its name
            // taken from the file name with the underscore turned into a space, and with category
            // "Inkorporated: Skulls".
            string skull = Tattoo("Skulls", "face", "grin_skull.png", 8);
            var catalog = EditorCall("catalog.look");
            // Exactly these three hair paths are expected, in this order.
            Assert.Equal(new[] { "Avatar/Hair/Bob", "Avatar/Hair/Buzzcut", "Avatar/Hair/Spiky" }, catalog["hair"].Select(h => (string)h["path"]));
            var button = catalog["tops"].First(t => (string)t["path"] == "Avatar/Layers/Top/ButtonUp");
            // The tuple compares the top's display name and default tint at once.
            Assert.Equal(("Button up", "#FFFFFF"), ((string)button["name"], (string)button["tint"]));
            Assert.Equal("#808080", (string)catalog["tops"].First(t => (string)t["name"] == "Hoodie")["tint"]);
            Assert.Contains(catalog["tattoos"], t => (string)t["path"] == "Avatar/Layers/Tattoos/Face/TearDrop" && (string)t["group"] == "face");
            Assert.Contains(catalog["tattoos"], t => (string)t["path"] == "Avatar/Layers/Tattoos/Body/Rose" && (string)t["group"] == "body");
            Assert.Contains(catalog["tattoos"], t => (string)t["file"] == skull && (string)t["name"] == "grin skull"
                && (string)t["category"] == "Inkorporated: Skulls" && (string)t["group"] == "face");
            Assert.Contains(catalog["faceLayers"], l => (string)l["path"] == "Avatar/Layers/Face/FacialHair/Goatee");
            Assert.Contains(catalog["accessories"], l => (string)l["path"] == "Avatar/Accessories/Eyes/Glasses");
            // The menu character is expected as the first template.
            Assert.Equal("menu", (string)catalog["templates"][0]["id"]);
        }

        [Fact]
        public void NewNpcsStartFromTheMenuCharacterACopyATemplateOrChance()
        {
            // The Menu scene is loaded first; the "menu" look below is expected to match its
            // character's hair, skin and clothes.
            Run("scene Menu");
            OpenNew("Start Looks");
            var menu = Added("Mia", "menu");
            Assert.Equal("Avatar/Hair/Spiky", (string)menu["appearance"]["hairPath"]);
            Assert.Equal("#C89A74", (string)menu["appearance"]["skinColor"]);
            Assert.Equal(new[] { "Avatar/Layers/Top/Tshirt", "Avatar/Layers/Bottom/Jeans" }, menu["appearance"]["bodyLayers"].Select(l => (string)l["path"]));
            // A template of the menu look and a copy of an NPC that has it must give the same
            // appearance JSON, compared as text.
            Assert.Equal(menu["appearance"].ToString(), Added("Tia", "template:menu")["appearance"].ToString());
            Assert.Equal(menu["appearance"].ToString(), Added("Cam", "copy:" + (string)menu["id"])["appearance"].ToString());

            // Said returns the log lines of the raw call: copying an unknown NPC is not an error
            // but falls back to a random look with this message.
            var said = Said("call personify-editor npc.add {\"name\":\"Odd\",\"look\":\"copy:nobody\"}");
            Assert.Contains(said, l => l.Contains("that NPC has no look - a random one is used"));
            // An unknown template also falls back to chance: the skin comes from these seven tones
            // and the height lies between 0.92 and 1.06.
            var random = Added("Ran", "template:nope")["appearance"];
            Assert.Contains((string)random["skinColor"], new[] { "#F2D6C2", "#E0B897", "#C89A74", "#A57650", "#8A5A3B", "#6B4630", "#4A3022" });
            Assert.InRange((double)random["height"], 0.92, 1.06);
        }

        [Fact]
        public void ThePreviewWearsTheShownNpcAndFollowsItsEdits()
        {
            Run("scene Menu");
            OpenNew("Stage Looks");
            string id = (string)Added("Sia", "menu")["id"];
            EditorCall("preview.show", id);
            Assert.Equal("Avatar/Hair/Spiky", PreviewAvatar().CurrentSettings.HairPath);

            // project.set alone updates the preview, with no new preview.show.
            EditorCall("project.set", new JObject { ["ids"] = new JArray(id), ["path"] = "appearance.hairPath", ["value"] = "Avatar/Hair/Bob" }.ToString());
            Assert.Equal("Avatar/Hair/Bob", PreviewAvatar().CurrentSettings.HairPath);
            // Distortion scales the Head bone by 1.5 on each axis, and hide sets LeftArm's scale
            // to zero.
            EditorCall("project.set", new JObject { ["ids"] = new JArray(id), ["path"] = "appearance.distortion",
                ["value"] = JObject.Parse("{\"Head\":{\"scaleX\":1.5,\"scaleY\":1.5,\"scaleZ\":1.5},\"LeftArm\":{\"hide\":true}}") }.ToString());
            var bones = PreviewAvatar().Bones;
            Assert.Equal(1.5f, bones.Single(b => b.name == "Head").localScale.y);
            Assert.Equal(Vector3.zero, bones.Single(b => b.name == "LeftArm").localScale);

            float before = PreviewAvatar().transform.eulerAngles.y;
            EditorCall("preview.rotate", "90");
            // eulerAngles wrap into 0 to 360, hence the modulo; for example, 300 turned by 90
            // reads 30, compared to three decimals.
            Assert.Equal((before + 90) % 360, PreviewAvatar().transform.eulerAngles.y, 3);
            var camera = Object.FindObjectsOfType<Camera>(true).Single(c => c.name == "Personify_PreviewCam");
            EditorCall("stage.rect", "{\"x\":10,\"y\":20,\"width\":300,\"height\":400}");
            // stage.rect sets the preview camera's pixel rectangle; x and width are checked.
            Assert.Equal((10f, 300f), (camera.pixelRect.x, camera.pixelRect.width));
            EditorCall("stage.mode", "face");
            var head = PreviewAvatar().HeadBone.position;
            // In face mode the camera stands 0.9 from the head bone, and a zoom of 0.4 brings it
            // to 0.5.
            Assert.Equal(0.9f, Vector3.Distance(camera.transform.position, head), 3);
            EditorCall("preview.zoom", "0.4");
            Assert.Equal(0.5f, Vector3.Distance(camera.transform.position, head), 3);
        }

        [Fact]
        public void APortraitIsWrittenAndSetButNotWhileFacesRender()
        {
            Run("scene Menu");
            string folder = OpenNew("Portrait Looks");
            string id = (string)Added("Pia", "menu")["id"];
            var reply = EditorCall("portrait.capture", id);
            Assert.Equal($"portraits/{id}.png", (string)reply["portrait"]);
            // The 2x2 texture is only a target, because LoadImage resizes it to the picture, which
            // must be 256 wide.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            Assert.True(ImageConversion.LoadImage(tex, File.ReadAllBytes(Path.Combine(ProjectFiles.ProjectDir(folder), "portraits", id + ".png"))));
            Assert.Equal(256, tex.width);
            Run("frames 60");
            // The portrait path is checked in the project as loaded again from its folder, after
            // 60 frames have run.
            Assert.Equal($"portraits/{id}.png", (string)ProjectFiles.Load(folder, false).FindNpc(id)["portrait"]);

            EditorCall("faces.capture");
            // While the face wall is rendering, a portrait capture fails with portrait_failed.
            Assert.Equal("portrait_failed", (string)EditorCall("portrait.capture", id)["error"]);
            // After five frames the capture is free again, and an unknown id is refused with
            // npc_not_found.
            Run("frames 5");
            Assert.Equal("npc_not_found", (string)EditorCall("portrait.capture", "nobody")["error"]);
        }

        [Fact]
        public void FacesRenderOverFramesOntoTheWall()
        {
            OpenNew("Wall Looks");
            Added("Ana", "random");
            Added("Ben", "random");
            // Two NPCs give two pending faces, and a second capture while they render is refused
            // with faces_busy.
            Assert.Equal(2, (int)EditorCall("faces.capture")["pending"]);
            Assert.Equal("faces_busy", (string)EditorCall("faces.capture")["error"]);
            var wall = EditorCall("faces.wall");
            Assert.True((bool)wall["rendering"]);
            Assert.Empty(wall["faces"]);

            // Three frames are enough to finish both faces, which come back in the order the NPCs
            // were added.
            Run("frames 3");
            wall = EditorCall("faces.wall");
            Assert.False((bool)wall["rendering"]);
            Assert.Equal(new[] { "Ana", "Ben" }, wall["faces"].Select(f => (string)f["name"]));
            var images = EditorSurface.Images;
            // Each face's image value, after its first five characters, must be a key of the
            // images that EditorSurface holds.
            Assert.All(wall["faces"], f => Assert.True(images.ContainsKey(((string)f["image"]).Substring(5))));
        }

        [Fact]
        public void AnInkorporatedPictureIsCopiedIntoTheProjectOnce()
        {
            string folder = OpenNew("Ink Looks");
            // Two different pictures share the file name skull.png: one of 4 pixels and one of 16.
            string small = Tattoo("Skulls", "face", "skull.png", 4), big = Tattoo("Roses", "body", "skull.png", 16);
            string Import(string from, string file) => (string)EditorCall("look.importPicture", new JObject { ["from"] = from, ["file"] = file }.ToString())["file"];

            Assert.Equal("sources/skull.png", Import("inkorporated", small));
            // Importing the same picture again reuses its copy, while a different picture with the
            // same name gets a _1 suffix.
            Assert.Equal("sources/skull.png", Import("inkorporated", small));
            Assert.Equal("sources/skull_1.png", Import("inkorporated", big));
            // The second copy is byte for byte the 16-pixel picture.
            Assert.Equal(File.ReadAllBytes(big), File.ReadAllBytes(Path.Combine(ProjectFiles.ProjectDir(folder), "sources", "skull_1.png")));
            // Only the Inkorporated source is accepted here, and a file outside the Inkorporated
            // folder gives no copy.
            Assert.Null(Import("disk", small));
            Assert.Null(Import("inkorporated", "/etc/hostname"));
        }
    }
}
