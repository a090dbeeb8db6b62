// Stand-in for the game's save loading (Il2CppScheduleOne.Persistence.LoadManager): the stand-in
// game sets the flags when a save loads.
using Il2CppScheduleOne.DevUtilities;

namespace Il2CppScheduleOne.Persistence
{
    public class LoadManager : Singleton<LoadManager>
    {
        public bool IsGameLoaded { get; set; }
        public bool IsLoading { get; set; }
    }
}
