// Stand-in for Personnel's test launches (Personnel.Testing.LaunchMarker): the marker names the
// save and the NPC a restarted game opens at.
using System.IO;
using Newtonsoft.Json.Linq;

namespace Personnel.Testing
{
    public static class LaunchMarker
    {
        internal static string File => Path.Combine(PersonnelMod.Root, "launch.json");

        public static bool Write(int slot, string npcId)
        {
            if (slot < 1 || string.IsNullOrEmpty(npcId)) return false;
            Directory.CreateDirectory(PersonnelMod.Root);
            System.IO.File.WriteAllText(File, new JObject { ["slot"] = slot, ["npcId"] = npcId }.ToString());
            PersonnelMod.Log.Msg($"launch marker: save {slot}, NPC '{npcId}'.");
            return true;
        }

        /// <summary>Closes the game so that it starts again into the marked save.</summary>
        public static bool RestartGame()
        {
            PersonnelMod.Log.Msg("restarting the game for a test launch.");
            UnityEngine.Application.Quit();
            return true;
        }
    }
}
