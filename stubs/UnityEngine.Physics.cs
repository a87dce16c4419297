// Stand-in for the Unity engine's physics (UnityEngine.PhysicsModule): colliders, rigidbodies and
// the ray and box queries. Boxes are oriented by their transforms; spheres and capsules answer by
// their bounds. Nothing is simulated.
using System;
using System.Linq;

namespace UnityEngine {
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask {
        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
    }

    public struct RaycastHit {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public enum RigidbodyConstraints { None = 0, FreezeAll = 126 }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }

    public sealed class Rigidbody : Component {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public bool detectCollisions { get; set; } = true;
        public RigidbodyConstraints constraints { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        /// <summary>
        /// Writes the transform at once here. In Unity, setting a rigidbody's position moves the
        /// body in the physics scene, and the transform follows after the next physics step.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    }

    public abstract class Collider : Component {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public abstract Bounds bounds { get; }
        /// <summary>The box that ray and overlap queries test, in this collider's local space.</summary>
        internal virtual bool LocalBox(out Vector3 center, out Vector3 size) { center = size = default; return false; }
        public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance) => Physics.Cast(this, ray.origin, ray.direction, maxDistance, out hit);
    }

    public sealed class BoxCollider : Collider {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override bool LocalBox(out Vector3 center, out Vector3 size) { center = this.center; size = this.size; return true; }
        public override Bounds bounds => Physics.WorldBox(transform, center, size);
    }

    public sealed class SphereCollider : Collider {
        public Vector3 center { get; set; }
        public float radius { get; set; } = .5f;
        public override Bounds bounds => Physics.WorldBox(transform, center, Vector3.one * radius * 2);
    }

    public sealed class CapsuleCollider : Collider {
        public Vector3 center { get; set; }
        public float radius { get; set; } = .5f;
        public float height { get; set; } = 2;
        public override Bounds bounds => Physics.WorldBox(transform, center, new Vector3(radius * 2, Math.Max(height, radius * 2), radius * 2));
    }

    public static class Physics {
        /// <summary>
        /// Does nothing in this stub, because queries read transforms directly. Unity uses it to
        /// push pending transform changes into the physics scene before a query.
        /// </summary>
        public static void SyncTransforms() { }

        static Collider[] Candidates(int layerMask, QueryTriggerInteraction triggers) =>
            Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (layerMask & 1 << c.gameObject.layer) != 0
                && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore)).ToArray();

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) {
            hitInfo = default; bool found = false;
            foreach (var collider in Candidates(layerMask, queryTriggerInteraction))
                if (Cast(collider, origin, direction, maxDistance, out var hit) && (!found || hit.distance < hitInfo.distance)) { hitInfo = hit; found = true; }
            return found;
        }

        /// <summary>A ray against one collider: its oriented box, or the box of its bounds.</summary>
        internal static bool Cast(Collider collider, Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit) {
            hit = default; direction = direction.normalized;
            var end = origin + direction * maxDistance;
            Vector3 a, b, center, size; Func<Vector3, Vector3> toWorld, normalToWorld;
            if (collider.LocalBox(out center, out size)) {
                var t = collider.transform;
                a = t.InverseTransformPoint(origin); b = t.InverseTransformPoint(end); toWorld = t.TransformPoint; normalToWorld = t.TransformNormal;
            } else {
                var bounds = collider.bounds; center = bounds.center; size = bounds.size;
                a = origin; b = end; toWorld = p => p; normalToWorld = n => n;
            }
            // Slab test on the segment a→b; the parameter is shared with the world segment.
            float enter = 0, leave = 1; int axis = -1; float sign = 0;
            for (int i = 0; i < 3; i++) {
                float min = center[i] - size[i] * .5f, max = center[i] + size[i] * .5f, d = b[i] - a[i];
                if (Math.Abs(d) < 1e-9f) { if (a[i] < min || a[i] > max) return false; continue; }
                float t0 = (min - a[i]) / d, t1 = (max - a[i]) / d, s = -1;
                if (t0 > t1) { (t0, t1) = (t1, t0); s = 1; }
                if (t0 > enter) { enter = t0; axis = i; sign = s; }
                leave = Math.Min(leave, t1);
                if (enter > leave) return false;
            }
            // A ray that starts inside a collider does not hit it, as in the engine.
            if (axis < 0) return false;
            var local = a + (b - a) * enter; var normal = Vector3.zero; normal[axis] = sign;
            hit = new RaycastHit { point = toWorld(local), normal = normalToWorld(normal), distance = enter * maxDistance, collider = collider };
            return true;
        }

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction) {
            var query = new Box(center, new[] { orientation * Vector3.right, orientation * Vector3.up, orientation * Vector3.forward }, halfExtents);
            return Candidates(layerMask, queryTriggerInteraction).Any(c => Overlaps(query, Box.Of(c)));
        }

        /// <summary>The world box around a local box under a transform.</summary>
        internal static Bounds WorldBox(Transform t, Vector3 center, Vector3 size) {
            var box = new Bounds(t.TransformPoint(center), Vector3.zero);
            for (int i = 0; i < 8; i++) {
                var corner = center + Vector3.Scale(size * .5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                box.Encapsulate(new Bounds(t.TransformPoint(corner), Vector3.zero));
            }
            return box;
        }

        readonly struct Box {
            public readonly Vector3 center; public readonly Vector3[] axes; public readonly Vector3 half;
            public Box(Vector3 center, Vector3[] axes, Vector3 half) { this.center = center; this.axes = axes; this.half = half; }
            public static Box Of(Collider c) {
                if (!c.LocalBox(out var center, out var size)) { var b = c.bounds; return new Box(b.center, new[] { Vector3.right, Vector3.up, Vector3.forward }, b.extents); }
                var t = c.transform; var axes = new Vector3[3]; var half = Vector3.zero;
                var units = new[] { Vector3.right, Vector3.up, Vector3.forward };
                for (int i = 0; i < 3; i++) { var v = t.TransformVector(units[i] * size[i] * .5f); half[i] = v.magnitude; axes[i] = v.normalized; }
                return new Box(t.TransformPoint(center), axes, half);
            }
            public float Reach(Vector3 axis) => Math.Abs(Vector3.Dot(axes[0], axis)) * half.x + Math.Abs(Vector3.Dot(axes[1], axis)) * half.y + Math.Abs(Vector3.Dot(axes[2], axis)) * half.z;
        }

        /// <summary>Separating-axis test between two oriented boxes.</summary>
        static bool Overlaps(Box a, Box b) {
            var gap = b.center - a.center;
            foreach (var axis in a.axes.Concat(b.axes).Concat(a.axes.SelectMany(x => b.axes.Select(y => Vector3.Cross(x, y))))) {
                if (axis.sqrMagnitude < 1e-8f) continue;
                var n = axis.normalized;
                if (Math.Abs(Vector3.Dot(gap, n)) > a.Reach(n) + b.Reach(n)) return false;
            }
            return true;
        }
    }
}
