// Stand-in for UnityEngine.Time: the stand-in loader advances it one fixed step per frame.
namespace UnityEngine
{
    public static class Time
    {
        /// <summary>Each frame of the stand-in game lasts this long.</summary>
        public const float FrameSeconds = 1f / 60f;

        public static int frameCount { get; private set; }
        public static float time { get; private set; }
        public static float realtimeSinceStartup { get; private set; }

        internal static void Advance()
        {
            frameCount++;
            time += FrameSeconds;
            realtimeSinceStartup += FrameSeconds;
        }
    }
}
