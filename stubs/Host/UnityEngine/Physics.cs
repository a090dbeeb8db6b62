// Stand-in for UnityEngine.Physics: a ray cast down meets the town's ground (StandIn.Ground).
namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
    }

    public static class Physics
    {
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            // The ground is a plane at StandIn.Ground.Height over the town's rectangle.
            var h = StandIn.Ground.Height;
            if (direction.y >= 0 || !StandIn.Ground.Inside(origin.x, origin.z)) return new RaycastHit[0];
            var t = (origin.y - h) / -direction.y;
            if (t < 0 || t > maxDistance) return new RaycastHit[0];
            return new[] { new RaycastHit { point = origin + direction * t } };
        }
    }
}
