// Stand-in for the Side Hustle mod: its hub lists the registered gamemodes, launches one and
// takes control back when the gamemode hands it over or the player leaves to the hub.
using System;
using System.Collections.Generic;
using MelonLoader;

namespace SideHustle
{
    public enum GamemodeSupport { Supported, Experimental, Unsupported }
    public enum GamemodeSurface { SingleplayerOnly, MultiplayerOnly, Both }

    public class GamemodeDescriptor
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string Author { get; set; }
        public GamemodeSupport Support { get; set; }
        public GamemodeSurface Surface { get; set; }
        public Action<LaunchContext> OnLaunchSingleplayer { get; set; }
        public Action<LaunchContext> OnExitToHub { get; set; }
        /// <summary>An embedded PNG of the gamemode's assembly, shown in the hub.</summary>
        public string IconResource;
    }

    public sealed class LaunchContext
    {
        public Action ReturnToHub { get; internal set; }
    }

    public static class API
    {
        public static readonly List<GamemodeDescriptor> Gamemodes = new();
        /// <summary>The running gamemode, or null while the hub shows.</summary>
        public static GamemodeDescriptor Running { get; private set; }
        private static LaunchContext _context;

        public static void Register(GamemodeDescriptor descriptor) => Gamemodes.Add(descriptor);

        public static bool Launch(string id)
        {
            var g = Gamemodes.Find(d => d.Id == id);
            if (g == null || Running != null) return false;
            Running = g;
            _context = new LaunchContext();
            var context = _context;
            context.ReturnToHub = () => { if (_context == context) Back(); };
            g.OnLaunchSingleplayer?.Invoke(context);
            return true;
        }

        /// <summary>The player leaves the gamemode for the hub.</summary>
        public static bool ExitToHub()
        {
            if (Running == null) return false;
            var g = Running;
            var context = _context;
            Back();
            g.OnExitToHub?.Invoke(context);
            return true;
        }

        private static void Back()
        {
            Running = null;
            _context = null;
            MelonLogger.Sink("[Side Hustle] back in the hub.");
        }
    }

    public sealed class SideHustleMod : MelonMod
    {
        public static readonly MelonInfoAttribute Melon = new(typeof(SideHustleMod), "SideHustle", "2.5.0", "stand-in");
    }
}
