// Stand-in for UnityEngine.AI.NavMesh: the walkable part of the town's ground (StandIn.Ground).
namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
    }

    public static class NavMesh
    {
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            var h = StandIn.Ground.Height;
            // Ignores areaMask and checks only the spot straight above or below, not Unity's
            // nearest walkable point within maxDistance.
            if (!StandIn.Ground.Walkable(sourcePosition.x, sourcePosition.z) || System.Math.Abs(sourcePosition.y - h) > maxDistance) return false;
            hit.position = new Vector3(sourcePosition.x, h, sourcePosition.z);
            return true;
        }
    }
}
