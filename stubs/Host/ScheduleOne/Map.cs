// Stand-in for the game's map (Il2CppScheduleOne.Map): the map extent, regions with their
// outlines, enterable buildings with doors, parking lots; the stand-in game builds them from town.json.
using System.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;

namespace Il2CppScheduleOne.Map
{
    public enum EMapRegion { Northtown, Westville, Downtown, Docks, Suburbia, Uptown }

    public class Map : Singleton<Map>
    {
        public MapRegionData[] Regions { get; set; }

        /// <summary>The region whose outline holds the point; the first region's enum value elsewhere.</summary>
        public EMapRegion GetRegionFromPosition(Vector3 position)
        {
            foreach (var r in Regions)
                if (r.RegionBounds.IsPointInsidePolygon(position)) return r.Region;
            return default;
        }
    }

    public class MapRegionData
    {
        public EMapRegion Region { get; set; }
        public PolygonalZone RegionBounds { get; set; }
    }

    /// <summary>An outline on the ground plane (x, z).</summary>
    public class PolygonalZone
    {
        public List<Vector2> Points { get; } = new();

        public bool IsPointInsidePolygon(Vector3 point)
        {
            var inside = false;
            for (int i = 0, j = Points.Count - 1; i < Points.Count; j = i++)
            {
                Vector2 a = Points[i], b = Points[j];
                if ((a.y > point.z) != (b.y > point.z) && point.x < (b.x - a.x) * (point.z - a.y) / (b.y - a.y) + a.x)
                    inside = !inside;
            }
            return inside;
        }
    }

    public class MapPositionUtility : Singleton<MapPositionUtility>
    {
        public Transform OriginPoint { get; set; }
        public Transform EdgePoint { get; set; }
    }

    public class NPCEnterableBuilding : MonoBehaviour
    {
        public string BuildingName { get; set; }
        public StaticDoor[] Doors { get; set; } = new StaticDoor[0];
    }

    public class StaticDoor : MonoBehaviour
    {
        public Transform AccessPoint { get; set; }
    }

    public class ParkingLot : MonoBehaviour
    {
        public Transform EntryPoint { get; set; }
    }
}
