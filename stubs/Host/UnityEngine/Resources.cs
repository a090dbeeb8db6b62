// Stand-in for Unity's Resources, GUIUtility, Application.OpenURL and Random. The game's
// Resources hold what the stand-in game puts there from town.json.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        /// <summary>Every asset by its path under Resources, without extension.</summary>
        internal static readonly List<(string path, Object asset)> Assets = new();

        public static void Add(string path, Object asset)
        {
            asset.name = path.Substring(path.LastIndexOf('/') + 1);
            Assets.Add((path, asset));
        }

        public static T Load<T>(string path) where T : Object =>
            Assets.Where(a => string.Equals(a.path, path, System.StringComparison.OrdinalIgnoreCase)).Select(a => a.asset).OfType<T>().FirstOrDefault();

        /// <summary>The assets directly in that folder.</summary>
        public static T[] LoadAll<T>(string folder) where T : Object =>
            Assets.Where(a => a.path.LastIndexOf('/') is var i && i > 0
                && string.Equals(a.path.Substring(0, i), folder.TrimEnd('/'), System.StringComparison.OrdinalIgnoreCase))
                .Select(a => a.asset).OfType<T>().ToArray();
    }

    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static partial class Application
    {
        /// <summary>Every address opened, in order; the stand-in game opens none.</summary>
        public static readonly List<string> Opened = new();

        public static void OpenURL(string url)
        {
            Opened.Add(url);
            MelonLoader.MelonLogger.Sink("[Game] open " + url);
        }
    }

    public static class Random
    {
        private static readonly System.Random _random = new();
        public static float value => (float)_random.NextDouble();
        public static int Range(int min, int max) => max <= min ? min : _random.Next(min, max);
        public static float Range(float min, float max) => min + (max - min) * value;
    }
}
