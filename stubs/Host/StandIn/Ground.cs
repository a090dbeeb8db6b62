// Part of the stand-in game, not of any outside API: the town's ground that Physics and NavMesh
// answer from. The stand-in game fills it from town.json.
using System.Collections.Generic;

namespace StandIn
{
    public static class Ground
    {
        public static float Height;
        public static float MinX, MinZ, MaxX, MaxZ;
        /// <summary>Rectangles (minX, minZ, maxX, maxZ) that are ground but not walkable.</summary>
        public static readonly List<(float minX, float minZ, float maxX, float maxZ)> Blocked = new();

        public static bool Inside(float x, float z) => x >= MinX && x <= MaxX && z >= MinZ && z <= MaxZ;

        public static bool Walkable(float x, float z)
        {
            if (!Inside(x, z)) return false;
            foreach (var b in Blocked)
                if (x >= b.minX && x <= b.maxX && z >= b.minZ && z <= b.maxZ) return false;
            return true;
        }
    }
}
