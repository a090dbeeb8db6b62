/*
 * Integration tests that drive a running game through TestGame script lines and inspect the
 * world.json capture written under Paths.Root/World. The first test clears any earlier capture,
 * loads Main, then checks the captured places, NPCs, regions, vehicles, map size, ground snapping
 * and region lookup; loading Main again must skip capture and leave capturedUtc unchanged. The
 * second test checks the console capture command and that other console lines pass through to the
 * game.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Personify.Editor;
using Personify.Editor.World;
using Xunit;

namespace Personify.Tests
{
    public class WorldTests
    {
        private static string WorldDir => Path.Combine(Paths.Root, "World");
        /// <summary>
        /// Reads and parses the file again on every call, so each check sees the latest write.
        /// </summary>
        private static JObject World() => JObject.Parse(File.ReadAllText(Path.Combine(WorldDir, "world.json")));

        [Fact]
        public void ASaveLoadCapturesTheTownOnceForItsGameVersion()
        {
            TestGame.Run("scene Menu");
            // Deleting the folder and invalidating the cached WorldData forces the next Main load
            // to capture from scratch.
            if (Directory.Exists(WorldDir)) Directory.Delete(WorldDir, true);
            WorldData.Invalidate();

            TestGame.Said("scene Main", "frames 400");

            var w = World();
            Assert.Equal("0.4.2f9", (string)w["gameVersion"]);
            Assert.Equal(new[] { "Bungalow", "Motel Room", "Warehouse" },
                w["places"].Where(p => (string)p["kind"] == "building").Select(p => (string)p["name"]));
            Assert.Contains(w["places"], p => (string)p["path"] == "Park/Benches/Bench");
            Assert.Equal(new[] { "Jessi Waters", "Kyle Cooley", "Officer Bailey" }, w["npcs"].Select(n => (string)n["name"]));
            Assert.Contains("Docks", w["regionNames"].Select(r => (string)r));
            Assert.Contains(w["vehicles"], v => (string)v["name"] == "van");
            var world = WorldData.Current;
            Assert.Equal(2048, world.Map.width);
            // A point at height 9 above (10, 10) snaps down to y 0.5, with onGround set.
            Assert.Equal(new UnityEngine.Vector3(10, 0.5f, 10), world.SnapToGround(new UnityEngine.Vector3(10, 9, 10), out var onGround));
            Assert.True(onGround);
            Assert.Equal("Docks", world.RegionAt(new UnityEngine.Vector3(20, 0, -100)));
            // A point outside every region gives null.
            Assert.Null(world.RegionAt(new UnityEngine.Vector3(150, 0, -150)));

            // A recapture would change this stamp, so an equal stamp afterwards proves the skip.
            var stamp = (System.DateTime)w["capturedUtc"];
            var said = TestGame.Said("scene Menu", "scene Main", "frames 400");
            Assert.Contains(said, l => l.Contains("capture for game 0.4.2f9 is present - skipping."));
            Assert.Equal(stamp, (System.DateTime)World()["capturedUtc"]);
        }

        [Fact]
        public void TheConsoleCommandRecapturesAndOtherLinesReachTheGame()
        {
            TestGame.Said("scene Menu", "scene Main", "frames 400");
            var stamp = (System.DateTime)World()["capturedUtc"];

            var said = TestGame.Said("console personify capture", "frames 400");
            Assert.Contains(said, l => l.Contains("capture requested from the console"));
            Assert.NotEqual(stamp, (System.DateTime)World()["capturedUtc"]);

            said = TestGame.Said("console personify");
            Assert.Contains(said, l => l.Contains("personify capture - read the map, places and ground again"));
            // Bare personify prints its own help and is not forwarded to the game.
            Assert.DoesNotContain(said, l => l.Contains("[Game]"));

            said = TestGame.Said("console money 100");
            // Other commands reach the game's console, which reports them as unknown.
            Assert.Equal(new[] { "[Game] [console] Command 'money' not found." }, said);
        }
    }
}
