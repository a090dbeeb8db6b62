using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelonLoader;
using Newtonsoft.Json.Linq;
using StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Personify.Tests
{
    /// <summary>
    /// The stand-in game, booted once for all tests as the start command boots it, in a fresh
    /// UserData folder. Log lines are kept so a test can read what the mod said.
    /// </summary>
    internal static class TestGame
    {
        internal static readonly List<string> Log = new();
        private static readonly Lazy<Game> _game = new(() =>
        {
            MelonLogger.Sink = Log.Add;
            var dir = Path.Combine(Path.GetTempPath(), "personify-tests-" + Guid.NewGuid().ToString("N"));
            var userData = Path.Combine(dir, "UserData");
            // A project from an earlier session, and Personnel's marker of a test launch for one of its NPCs.
            var project = Path.Combine(userData, "Personify", "Projects", PhoneProject);
            Directory.CreateDirectory(project);
            File.WriteAllText(Path.Combine(project, "manifest.json"), @"{ ""name"": ""Phone Test"", ""schemaVersion"": 3,
                ""personify"": { ""formatVersion"": 2 },
                ""npcs"": [ { ""id"": ""phone_kyle"", ""name"": ""Kyle"", ""saveId"": ""kyle_cooley"" }, { ""id"": ""phone_zed"", ""name"": ""Zed"" } ] }");
            Directory.CreateDirectory(Path.Combine(userData, "Personnel"));
            File.WriteAllText(Path.Combine(userData, "Personnel", "launch.json"), @"{ ""npcId"": ""phone_kyle"" }");
            // The vault stand-in listens on a port no other run holds.
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            File.WriteAllText(Path.Combine(userData, "Personnel", "vault.json"), $"{{ \"port\": {((System.Net.IPEndPoint)probe.LocalEndpoint).Port} }}");
            probe.Stop();
            var game = new Game(userData, Path.Combine(AppContext.BaseDirectory, "town.json"));
            game.Boot();
            PhoneAtBoot = JObject.Parse(game.Execute("call personify-phone phone.init"));
            return game;
        });

        internal const string PhoneProject = "Phone Test";
        /// <summary>What the phone page's first call answered when the game had booted.</summary>
        internal static JObject PhoneAtBoot;

        internal static Game Game => _game.Value;

        internal static string Run(string command) => Game.Execute(command);

        /// <summary>A call of the editor page, answered as JSON; the editor is opened from the hub first.</summary>
        internal static JToken EditorCall(string name, string arg = "")
        {
            _ = EditorSurface;
            return JToken.Parse(Run($"call personify-editor {name} {arg}"));
        }

        /// <summary>A new project, open in the editor; answers its folder.</summary>
        internal static string OpenNew(string name, string author = null)
        {
            string folder = (string)EditorCall("projects.create", new JObject { ["name"] = name, ["author"] = author }.ToString())["folder"];
            EditorCall("projects.open", folder);
            return folder;
        }

        /// <summary>The editor's surface; the editor is opened from the hub first.</summary>
        internal static Sideload.Api.SurfaceHandle EditorSurface
        {
            get
            {
                if (Sideload.Api.CallTarget.Find("personify-editor") == null) Run("launch weltenia.personify");
                return (Sideload.Api.SurfaceHandle)Sideload.Api.CallTarget.Find("personify-editor");
            }
        }

        /// <summary>The events the editor page received since the mark.</summary>
        internal static List<(string name, JToken payload)> Events(int mark = 0) =>
            EditorSurface.Events.Skip(mark)
                .Select(e => (e.name, JToken.Parse(e.payload))).ToList();

        /// <summary>Runs frames until the page has an event of that name after the mark (answers arrive from other threads).</summary>
        internal static JToken WaitForEvent(string name, int mark = 0)
        {
            for (var i = 0; i < 500; i++)
            {
                var hit = Events(mark).FirstOrDefault(e => e.name == name);
                if (hit.name != null) return hit.payload;
                Run("frames 1");
                System.Threading.Thread.Sleep(10);
            }
            throw new TimeoutException("no event " + name);
        }

        internal static int EventCount => Events().Count;

        /// <summary>A call of the phone page, answered as JSON.</summary>
        internal static JObject Phone(string name, string arg = "") => JObject.Parse(Run($"call personify-phone {name} {arg}"));

        /// <summary>Runs the commands and answers what the log said meanwhile.</summary>
        internal static List<string> Said(params string[] commands)
        {
            var mark = Log.Count;
            foreach (var c in commands) Run(c);
            return Log.GetRange(mark, Log.Count - mark);
        }
    }
}
