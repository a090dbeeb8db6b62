// Stand-in for MelonLoader.Utils.MelonEnvironment: the game's folders, set by the stand-in loader.
namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        public static string UserDataDirectory { get; internal set; }
    }
}
