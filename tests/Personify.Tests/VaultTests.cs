using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Personify.Editor;
using Sideload.Api;
using Xunit;
using static Personify.Tests.TestGame;

namespace Personify.Tests
{
    public class VaultTests
    {
        /// <summary>Signs in to the vault and answers the connected state.</summary>
        private static JToken Connect()
        {
            int mark = EventCount;
            Assert.True((bool)EditorCall("vault.connect")["pending"]);
            var waiting = WaitForEvent("vault.connect", mark);
            // Connecting emits vault.connect twice, first in the waiting state and then connected.
            // Frames run up to 100 times until the second event appears, and the last one is
            // returned.
            for (var i = 0; i < 100 && Events(mark).Count(e => e.name == "vault.connect") < 2; i++) Run("frames 1");
            return Events(mark).Where(e => e.name == "vault.connect").Select(e => e.payload).Last();
        }

        /// <summary>A card exported from a new project without an author, and its code.</summary>
        private static (string file, string code) ExportedCard(string name)
        {
            Run("scene Menu");
            OpenNew(name);
            // No author is set, and the upload test shows the vault then lists the signed-in user
            // name as the creator.
            string id = (string)EditorCall("npc.add", new JObject { ["name"] = name, ["look"] = "menu" }.ToString())["added"];
            int mark = EventCount;
            EditorCall("cards.export", id);
            var done = WaitForEvent("cards.exported", mark);
            return ((string)done["file"], (string)done["code"]);
        }

        private static JToken Reply(string call, JObject arg)
        {
            int mark = EventCount;
            Assert.True((bool)EditorCall(call, arg.ToString())["pending"]);
            // The loop makes up to 500 tries, each one frame plus a 10 ms sleep, so at least five
            // seconds pass before the timeout.
            for (var i = 0; i < 500; i++)
            {
                var hit = Events(mark).FirstOrDefault(e => e.name == "vault.reply" && (string)e.payload["id"] == (string)arg["id"]);
                // A default tuple has a null name, which means no matching event has arrived yet.
                if (hit.name != null) return hit.payload;
                Run("frames 1");
                System.Threading.Thread.Sleep(10);
            }
            throw new TimeoutException("no vault.reply " + arg["id"]);
        }

        [Fact]
        public void ConnectingShowsTheCodeOnceThenSignsInAndDisconnectingSignsOut()
        {
            // The waiting event puts the user code on the clipboard and opens the verify URL
            // exactly once.
            int mark = EventCount, opened = UnityEngine.Application.Opened.Count;
            var connected = Connect();
            var waiting = Events(mark).First(e => e.name == "vault.connect").payload;
            Assert.Equal("waiting", (string)waiting["state"]);
            Assert.Equal((string)waiting["userCode"], UnityEngine.GUIUtility.systemCopyBuffer);
            Assert.Equal(new[] { (string)waiting["verifyUrl"] }, UnityEngine.Application.Opened.Skip(opened));
            Assert.Equal(("connected", Environment.UserName), ((string)connected["state"], (string)connected["userName"]));

            var state = EditorCall("vault.state");
            Assert.True((bool)state["connected"]);
            // The vault's base URL is a local server address.
            Assert.StartsWith("http://127.0.0.1:", (string)state["baseUrl"]);

            mark = EventCount;
            // Disconnecting announces vault.state with connected set to false.
            EditorCall("vault.disconnect");
            Assert.False((bool)WaitForEvent("vault.state", mark)["connected"]);
        }

        [Fact]
        public void CardsAreUploadedListedAndInstalledFromTheVault()
        {
            Connect();
            var (file, code) = ExportedCard("Vaulty");
            var uploaded = Reply("vault.upload", new JObject { ["id"] = "up", ["file"] = file });
            Assert.Equal(code, (string)uploaded["body"]["code"]);
            // Upload takes the bare file name that the export returned. A name with no file behind
            // it gives not_found.
            Assert.Equal("not_found", (string)EditorCall("vault.upload", "{\"id\":\"x\",\"file\":\"nothing.png\"}")["error"]);

            var listing = Reply("vault.get", new JObject { ["id"] = "list", ["path"] = "/api/v1/cards" });
            Assert.True((bool)listing["ok"]);
            var entry = listing["body"].First(c => (string)c["code"] == code);
            Assert.Equal(("Vaulty", Environment.UserName), ((string)entry["name"], (string)entry["creator"]));
            // vault.get accepts only allowed API paths, and /admin is refused as bad_path.
            Assert.Equal("bad_path", (string)EditorCall("vault.get", "{\"id\":\"x\",\"path\":\"/admin\"}")["error"]);

            // Installing from the vault by code adds the card to the installed cards, and it is
            // removed again at the end.
            var installed = Reply("vault.install", new JObject { ["id"] = "inst", ["code"] = code });
            Assert.Equal(code, (string)installed["body"]["code"]);
            Assert.Contains(EditorCall("cards.installed"), c => (string)c["code"] == code);
            EditorCall("cards.remove", code);
        }

        [Fact]
        public void AThumbnailComesOverHttpAsAPicture()
        {
            Connect();
            var (file, code) = ExportedCard("Thumby");
            Reply("vault.upload", new JObject { ["id"] = "thumb-up", ["file"] = file });
            // A code containing path characters is refused with bad_code.
            Assert.Equal("bad_code", (string)EditorCall("vault.thumb", "../etc")["error"]);

            int mark = EventCount;
            Assert.True((bool)EditorCall("vault.thumb", code)["pending"]);
            var thumb = WaitForEvent("vault.thumb", mark);
            Assert.Equal("s1://vault-" + code, (string)thumb["url"]);
            var png = EditorSurface.Images["vault-" + code];
            var tex = new UnityEngine.Texture2D(2, 2, UnityEngine.TextureFormat.RGBA32, false);
            Assert.True(UnityEngine.ImageConversion.LoadImage(tex, png));
            Assert.Equal(225, tex.width);
            // A second call returns the URL directly in its reply, now that the image is held in
            // Images.
            Assert.Equal("s1://vault-" + code, (string)EditorCall("vault.thumb", code)["url"]);
        }
    }
}
