using System;
using System.Collections.Generic;
using System.IO;
using MelonLoader;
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
            var game = new Game(Path.Combine(dir, "UserData"), Path.Combine(AppContext.BaseDirectory, "town.json"));
            game.Boot();
            return game;
        });

        internal static Game Game => _game.Value;

        internal static string Run(string command) => Game.Execute(command);

        /// <summary>Runs the commands and answers what the log said meanwhile.</summary>
        internal static List<string> Said(params string[] commands)
        {
            var mark = Log.Count;
            foreach (var c in commands) Run(c);
            return Log.GetRange(mark, Log.Count - mark);
        }
    }
}
