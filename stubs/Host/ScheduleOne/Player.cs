// Stand-ins for the game's local player, its movement and the world clock
// (Il2CppScheduleOne.PlayerScripts, Il2CppScheduleOne.GameTime).
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;

namespace Il2CppScheduleOne.PlayerScripts
{
    public class Player : MonoBehaviour
    {
        public static Player Local { get; private set; }
        protected internal override void Awake() => Local = this;
    }

    public class PlayerMovement : PlayerSingleton<PlayerMovement>
    {
        public void Teleport(Vector3 position, Quaternion rotation, bool resetVelocity)
        {
            transform.position = position;
            transform.rotation = rotation;
        }
    }
}

namespace Il2CppScheduleOne.GameTime
{
    public class TimeManager : NetworkSingleton<TimeManager>
    {
        /// <summary>The time of day as HHMM.</summary>
        public int CurrentTime { get; set; }
    }
}
