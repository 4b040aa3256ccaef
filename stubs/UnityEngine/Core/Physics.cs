// Stand-in for Unity's physics classes (not the engine): there is no physics world, so nothing is ever hit.
namespace UnityEngine
{
    public class Collider : Component { }
    public class BoxCollider : Collider { }
    public class Rigidbody : Component { }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    public static class Physics
    {
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask) { hitInfo = default; return false; }
    }
}
