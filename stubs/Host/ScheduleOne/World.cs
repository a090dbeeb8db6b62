// Stand-ins for the rest of the game's world that the capture reads: seat sets, the phone's map
// app, the vehicle manager.
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;

namespace Il2CppScheduleOne.AvatarFramework.Animation
{
    public class AvatarSeatSet : MonoBehaviour { }
}

namespace Il2CppScheduleOne.UI.Phone.Map
{
    public class MapApp : PlayerSingleton<MapApp>
    {
        public Sprite MainMapSprite { get; set; }
    }
}

namespace Il2CppScheduleOne.Vehicles
{
    public class LandVehicle : MonoBehaviour
    {
        public string VehicleCode { get; set; }
        public string VehicleName { get; set; }
    }

    public class VehicleManager : NetworkSingleton<VehicleManager>
    {
        public Il2CppSystem.Collections.Generic.List<LandVehicle> VehiclePrefabs { get; } = new();
    }
}
