// Stand-in for Unity's physics queries: box colliders as world-space boxes, tested by layer mask and
// trigger rule.
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public class Rigidbody : Component { }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public abstract Bounds bounds { get; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        // The box's eight corners taken to the world, enclosed.
        public override Bounds bounds
        {
            get
            {
                var box = new Bounds(transform.TransformPoint(center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    box.Encapsulate(transform.TransformPoint(center + Vector3.Scale(size * 0.5f,
                        new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f))));
                return box;
            }
        }
    }

    public static class Physics
    {
        private static Collider[] Active(int layerMask, QueryTriggerInteraction triggers) =>
            Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0
                && (!c.isTrigger || triggers != QueryTriggerInteraction.Ignore)).ToArray();

        /// <summary>
        /// Distance is measured to the world-aligned bounds, so a rotated box is found farther out
        /// than by Unity's test against the box itself.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Active(layerMask, queryTriggerInteraction).Where(c => Vector3.Distance(c.bounds.ClosestPoint(position), position) <= radius).ToArray();

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Raycast(start, end - start, out _, Vector3.Distance(start, end), layerMask, queryTriggerInteraction);

        // The nearest box that the ray enters within maxDistance (slab test).
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            hitInfo.distance = float.MaxValue;
            Vector3 dir = direction.normalized;
            foreach (Collider collider in Active(layerMask, queryTriggerInteraction))
            {
                Bounds box = collider.bounds;
                // Because near starts at zero, a ray that begins inside a box hits it at distance
                // 0, whereas Unity's raycast ignores colliders that contain its origin.
                float near = 0f, far = maxDistance;
                bool missed = false;
                for (int axis = 0; axis < 3 && !missed; axis++)
                {
                    float o = axis == 0 ? origin.x : axis == 1 ? origin.y : origin.z;
                    float d = axis == 0 ? dir.x : axis == 1 ? dir.y : dir.z;
                    float min = axis == 0 ? box.min.x : axis == 1 ? box.min.y : box.min.z;
                    float max = axis == 0 ? box.max.x : axis == 1 ? box.max.y : box.max.z;
                    if (Mathf.Abs(d) < 1e-8f) { missed = o < min || o > max; continue; }
                    float a = (min - o) / d, b = (max - o) / d;
                    near = Mathf.Max(near, Mathf.Min(a, b));
                    far = Mathf.Min(far, Mathf.Max(a, b));
                    missed = near > far;
                }
                if (missed || near >= hitInfo.distance) continue;
                hitInfo = new RaycastHit { point = origin + dir * near, distance = near, collider = collider };
            }
            return hitInfo.collider != null;
        }
    }
}
