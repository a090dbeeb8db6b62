// Stand-in for UnityEngine.Application and WaitForSeconds (the coroutine runner waits it out).
namespace UnityEngine
{
    public static partial class Application
    {
        /// <summary>The game's version; the stand-in game sets it from town.json.</summary>
        public static string version { get; set; } = "";

        /// <summary>Set by Quit; the stand-in game closes after the command that asked.</summary>
        public static bool QuitRequested { get; private set; }

        public static void Quit()
        {
            QuitRequested = true;
            MelonLoader.MelonLogger.Sink("[Game] quitting.");
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }
}
