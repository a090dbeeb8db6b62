// The stand-in game: boots the stand-in MelonLoader with the mods, loads the menu scene, runs
// frames, and answers the typed commands of README.md. Its town comes from town.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelonLoader;
using Newtonsoft.Json.Linq;

namespace StandIn
{
    public sealed class Game
    {
        public const string MenuScene = "Menu";
        public const string MainScene = "Main";

        public string UserData { get; }
        private readonly string _townFile;

        public Game(string userData, string townFile)
        {
            UserData = Path.GetFullPath(userData);
            _townFile = townFile;
        }

        /// <summary>Loads the town, starts the loader with the mods in the game's folder, then the menu.</summary>
        public void Boot()
        {
            LoadTown(JObject.Parse(File.ReadAllText(_townFile)));
            Loader.Boot(UserData);
            Loader.LoadMod(Path.Combine(AppContext.BaseDirectory, "Personify.dll"));
            Loader.SceneLoaded(0, MenuScene);
        }

        private static void LoadTown(JObject town)
        {
            var g = (JObject)town["ground"];
            Ground.Height = (float)g["height"];
            Ground.MinX = (float)g["minX"]; Ground.MinZ = (float)g["minZ"];
            Ground.MaxX = (float)g["maxX"]; Ground.MaxZ = (float)g["maxZ"];
            Ground.Blocked.Clear();
            foreach (var b in g["blocked"] ?? new JArray())
                Ground.Blocked.Add(((float)b[0], (float)b[1], (float)b[2], (float)b[3]));
        }

        /// <summary>Runs one typed command and answers it.</summary>
        public string Execute(string line)
        {
            var parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return "";
            var rest = parts.Length > 1 ? parts[1] : "";
            switch (parts[0])
            {
                case "frames":
                    if (!int.TryParse(rest, out var n) || n < 0) return "usage: frames <n>";
                    for (var i = 0; i < n; i++) Loader.Frame();
                    return $"frame {UnityEngine.Time.frameCount}";
                case "scene":
                    if (rest.Length == 0) return "usage: scene <name>";
                    Loader.SceneLoaded(rest == MainScene ? 1 : 0, rest);
                    return "scene " + rest;
                case "quit":
                    Loader.Quit();
                    return "bye";
                default:
                    return "unknown command: " + parts[0];
            }
        }
    }
}
