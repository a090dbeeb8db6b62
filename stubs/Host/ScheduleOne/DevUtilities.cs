// Stand-in for the game's singleton bases (Il2CppScheduleOne.DevUtilities): a component becomes
// the instance when it is added, as the game's Awake does.
using UnityEngine;

namespace Il2CppScheduleOne.DevUtilities
{
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; private set; }
        public static bool InstanceExists => Instance != null;
        protected internal override void Awake() => Instance = (T)this;
    }

    public class PlayerSingleton<T> : MonoBehaviour where T : PlayerSingleton<T>
    {
        public static T Instance { get; private set; }
        public static bool InstanceExists => Instance != null;
        protected internal override void Awake() => Instance = (T)this;
    }

    public class NetworkSingleton<T> : MonoBehaviour where T : NetworkSingleton<T>
    {
        public static T Instance { get; private set; }
        public static bool InstanceExists => Instance != null;
        protected internal override void Awake() => Instance = (T)this;
    }
}
