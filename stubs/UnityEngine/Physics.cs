// Stand-in for UnityEngine's physics: box colliders with world bounds, a Rigidbody's velocities, the ray and
// sphere queries over the live colliders, layers, and Collision/ContactPoint as data a host hands over.
// No simulation runs; a host moves bodies itself.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { VelocityChange }

    public struct LayerMask
    {
        static readonly List<string> s_names = new List<string> { "Default" };
        int m_Mask;

        public static implicit operator int(LayerMask mask) { return mask.m_Mask; }
        public static implicit operator LayerMask(int mask) { return new LayerMask { m_Mask = mask }; }

        /// <summary>Layer of a name; a name not seen before gets the next free layer.</summary>
        public static int NameToLayer(string layerName)
        {
            // Unlike Unity, where NameToLayer returns -1 for a name no layer has, this stub
            // appends any unknown name and returns its new index, so every name gets a layer.
            if (!s_names.Contains(layerName)) { s_names.Add(layerName); }
            return s_names.IndexOf(layerName);
        }
    }

    public class PhysicMaterial : Object
    {
        public PhysicMaterial(string name) { this.name = name; }
    }

    public abstract class Collider : Component
    {
        public bool isTrigger;
        public PhysicMaterial sharedMaterial;

        public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(); } }
        public abstract Bounds bounds { get; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                Vector3 max = -min;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = center + Vector3.Scale(size * 0.5f,
                        new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                    Vector3 w = transform.TransformPoint(corner);
                    min = new Vector3(Math.Min(min.x, w.x), Math.Min(min.y, w.y), Math.Min(min.z, w.z));
                    max = new Vector3(Math.Max(max.x, w.x), Math.Max(max.y, w.y), Math.Max(max.z, w.z));
                }
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public bool isKinematic;

        public Vector3 GetPointVelocity(Vector3 worldPoint)
        {
            return velocity + Vector3.Cross(angularVelocity, worldPoint - transform.position);
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode)
        {
            velocity += force;
            angularVelocity += Vector3.Cross(position - transform.position, force);
        }
    }

    public struct RaycastHit
    {
        public Collider collider;
        public Vector3 point;
        public Vector3 normal;
        public float distance;
    }

    public struct ContactPoint
    {
        public Vector3 point;
        public Vector3 normal;
        public Collider thisCollider;
        public Collider otherCollider;
    }

    public class Collision
    {
        public Vector3 relativeVelocity;
        public ContactPoint[] contacts;
    }

    public static class Physics
    {
        static IEnumerable<Collider> Live(int layerMask, QueryTriggerInteraction q)
        {
            return EngineLoop.s_objects.Where(go => go.activeInHierarchy && (layerMask & (1 << go.layer)) != 0)
                .SelectMany(go => go.m_components.OfType<Collider>())
                .Where(c => !c.m_destroyed && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 dir = direction.normalized;
            int n = 0;
            foreach (Collider c in Live(layerMask, queryTriggerInteraction))
            {
                if (n >= results.Length) { break; }
                float dist;
                Vector3 normal;
                // Hits are tested against the collider's world-axis bounds, so a rotated box is
                // hit as its enclosing box; Unity tests the oriented box itself.
                if (!RayBox(origin, dir, c.bounds, out dist, out normal) || dist > maxDistance) { continue; }
                results[n++] = new RaycastHit { collider = c, point = origin + dir * dist, normal = normal, distance = dist };
            }
            return n;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            int n = 0;
            foreach (Collider c in Live(layerMask, queryTriggerInteraction))
            {
                if (n >= results.Length) { break; }
                Bounds b = c.bounds;
                Vector3 closest = new Vector3(Mathf.Clamp(position.x, b.min.x, b.max.x),
                    Mathf.Clamp(position.y, b.min.y, b.max.y), Mathf.Clamp(position.z, b.min.z, b.max.z));
                // This is also measured to the axis-aligned bounds, unlike Unity, which tests
                // against the collider's own shape.
                if (Vector3.Distance(closest, position) <= radius) { results[n++] = c; }
            }
            return n;
        }

        // Slab test; a ray that starts inside the box does not hit it, as in Unity.
        static bool RayBox(Vector3 o, Vector3 d, Bounds b, out float enter, out Vector3 normal)
        {
            enter = float.MinValue;
            normal = Vector3.zero;
            float exit = float.MaxValue;
            float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z };
            float[] mins = { b.min.x, b.min.y, b.min.z }, maxs = { b.max.x, b.max.y, b.max.z };
            for (int a = 0; a < 3; a++)
            {
                if (Math.Abs(ds[a]) < 1e-8f)
                {
                    if (os[a] < mins[a] || os[a] > maxs[a]) { return false; }
                    continue;
                }
                float t1 = (mins[a] - os[a]) / ds[a], t2 = (maxs[a] - os[a]) / ds[a];
                float near = Math.Min(t1, t2);
                if (near > enter)
                {
                    enter = near;
                    float[] n = new float[3];
                    n[a] = ds[a] > 0f ? -1f : 1f;
                    normal = new Vector3(n[0], n[1], n[2]);
                }
                exit = Math.Min(exit, Math.Max(t1, t2));
            }
            return enter >= 0f && enter <= exit;
        }
    }
}
