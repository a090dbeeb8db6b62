// Stand-in for the game's save loading (Il2CppScheduleOne.Persistence.LoadManager): the stand-in
// game sets the flags when a save loads.
using Il2CppScheduleOne.DevUtilities;

namespace Il2CppScheduleOne.Persistence
{
    public class LoadManager : Singleton<LoadManager>
    {
        public bool IsGameLoaded { get; set; }
        public bool IsLoading { get; set; }

        /// <summary>The save slots on disk, read by RefreshSaveInfo.</summary>
        public static SaveInfo[] SaveGames { get; private set; } = new SaveInfo[0];

        /// <summary>The folder of the save slots; the stand-in game sets it.</summary>
        public static string SavesRoot { get; set; }

        /// <summary>Reads the slots: SaveGame_1 .. SaveGame_5 with their Game.json.</summary>
        public void RefreshSaveInfo()
        {
            var list = new System.Collections.Generic.List<SaveInfo>();
            for (var slot = 1; slot <= 5; slot++)
            {
                var dir = System.IO.Path.Combine(SavesRoot ?? "", "SaveGame_" + slot);
                var game = System.IO.Path.Combine(dir, "Game.json");
                if (!System.IO.File.Exists(game)) { list.Add(null); continue; }
                using var json = System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(game));
                var name = json.RootElement.TryGetProperty("OrganisationName", out var org) ? org.GetString() : null;
                list.Add(new SaveInfo { SavePath = dir, SaveSlotNumber = slot, OrganisationName = name });
            }
            SaveGames = list.ToArray();
        }
    }

    public class SaveInfo
    {
        public string SavePath { get; set; }
        public int SaveSlotNumber { get; set; }
        public string OrganisationName { get; set; }
    }
}
