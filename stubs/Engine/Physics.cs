// Stand-in for the Unity engine (UnityEngine): rigidbodies, colliders, ray casts and layers (no contact solving).
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }

    public struct LayerMask
    {
        // The project's layers: the engine's built-in ones, then user layers (8..31) in the order their names are first asked for.
        static readonly List<string> names = new List<string> { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "" };

        /// <summary>
        /// Unlike Unity, whose NameToLayer gives -1 for any name not set up in the project, this
        /// stub adds an unknown name as the next layer while fewer than 32 exist, so the first new
        /// name gets 8 and the next gets 9. Only a null or empty name, or a new name once all 32
        /// slots are taken, gives -1 here.
        /// </summary>
        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName))
                return -1;
            if (!names.Contains(layerName) && names.Count < 32)
                names.Add(layerName);
            return names.IndexOf(layerName);
        }
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider { get; internal set; }
    }

    public class Collider : Component
    {
        bool on = true;
        public bool enabled { get => on; set => on = value; }
        public bool isTrigger;

        /// <summary>The ray's entry into the shape in world space, within maxDistance.</summary>
        internal virtual bool Cast(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            return false;
        }

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) => Cast(ray, maxDistance, out hitInfo);

        /// <summary>Where the ray enters the ball (0 from inside it).</summary>
        internal static bool Sphere(Ray ray, Vector3 c, float r, out float t)
        {
            Vector3 m = ray.origin - c;
            float b = Vector3.Dot(m, ray.direction), q = Vector3.Dot(m, m) - r * r, disc = b * b - q;
            t = Mathf.Max(0f, -b - Mathf.Sqrt(Mathf.Max(0f, disc)));
            return disc >= 0f && (q <= 0f || b <= 0f);
        }

        /// <summary>A hit at distance t whose normal points away from the nearest point of the core (a point or a segment).</summary>
        internal bool Hit(Ray ray, float t, float maxDistance, Vector3 core, out RaycastHit hit)
        {
            hit = new RaycastHit { point = ray.GetPoint(t), distance = t, collider = this };
            hit.normal = (hit.point - core).normalized;
            return t <= maxDistance;
        }

        /// <summary>A slab test of a ray against a box given in the transform's local space.</summary>
        protected bool CastBox(Ray ray, float maxDistance, Vector3 center, Vector3 size, out RaycastHit hit)
        {
            hit = default;
            Transform t = transform;
            Vector3 o = t.InverseTransformPoint(ray.origin), d = t.InverseTransformPoint(ray.origin + ray.direction) - o;
            Vector3 lo = center - size * 0.5f, hi = center + size * 0.5f;
            float enter = 0f, exit = float.MaxValue;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1E-9f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i])
                        return false;
                    continue;
                }
                float a = (lo[i] - o[i]) / d[i], b = (hi[i] - o[i]) / d[i];
                if (a > b)
                    (a, b) = (b, a);
                if (a > enter)
                {
                    enter = a;
                    axis = i;
                }
                exit = Mathf.Min(exit, b);
                if (enter > exit)
                    return false;
            }
            if (enter > maxDistance)
                return false;
            Vector3 n = Vector3.zero;
            if (axis >= 0)
                n[axis] = -Mathf.Sign(d[axis]);
            hit.point = t.TransformPoint(o + d * enter);
            hit.distance = enter;
            hit.normal = axis < 0 ? -ray.direction : t.TransformDirection(n).normalized;
            hit.collider = this;
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal override bool Cast(Ray ray, float maxDistance, out RaycastHit hit) => CastBox(ray, maxDistance, center, size, out hit);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;

        internal override bool Cast(Ray ray, float maxDistance, out RaycastHit hit)
        {
            Vector3 s = transform.lossyScale, c = transform.TransformPoint(center);
            float r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            hit = default;
            return Sphere(ray, c, r, out float t) && Hit(ray, t, maxDistance, c, out hit);
        }

    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        public int direction = 1;

        /// <summary>The nearest of the two end balls and the side of the cylinder between them.</summary>
        internal override bool Cast(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Vector3 s = transform.lossyScale, axis = Vector3.zero;
            axis[direction] = 1f;
            float r = radius * Mathf.Max(Mathf.Abs(s[(direction + 1) % 3]), Mathf.Abs(s[(direction + 2) % 3]));
            float length = Mathf.Max(0f, height * Mathf.Abs(s[direction]) - 2f * r), best = float.MaxValue;
            Vector3 u = transform.TransformDirection(axis), a = transform.TransformPoint(center) - u * (length / 2f);
            foreach (Vector3 end in new[] { a, a + u * length })
                if (Sphere(ray, end, r, out float t))
                    best = Mathf.Min(best, t);
            Vector3 m = ray.origin - a, dp = ray.direction - u * Vector3.Dot(ray.direction, u), mp = m - u * Vector3.Dot(m, u);
            float A = Vector3.Dot(dp, dp), B = Vector3.Dot(mp, dp), disc = B * B - A * (Vector3.Dot(mp, mp) - r * r);
            if (A > 1E-9f && disc >= 0f && (-B + Mathf.Sqrt(disc)) / A >= 0f)
            {
                float t = Mathf.Max(0f, (-B - Mathf.Sqrt(disc)) / A), along = Vector3.Dot(m + ray.direction * t, u);
                if (along >= 0f && along <= length)
                    best = Mathf.Min(best, t);
            }
            if (best == float.MaxValue)
                return false;
            Vector3 p = ray.GetPoint(best);
            return Hit(ray, best, maxDistance, a + u * Mathf.Clamp(Vector3.Dot(p - a, u), 0f, length), out hit);
        }
    }

    [System.Flags]
    public enum MeshColliderCookingOptions { None = 0, CookForFasterSimulation = 2, EnableMeshCleaning = 4, WeldColocatedVertices = 8, UseFastMidphase = 16 }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public bool convex;
        public MeshColliderCookingOptions cookingOptions = MeshColliderCookingOptions.CookForFasterSimulation | MeshColliderCookingOptions.EnableMeshCleaning | MeshColliderCookingOptions.WeldColocatedVertices | MeshColliderCookingOptions.UseFastMidphase;

        /// <summary>The nearest triangle the ray crosses (a convex collider: its mesh's bounding box).</summary>
        internal override bool Cast(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            if (sharedMesh == null)
                return false;
            // Unity casts a convex mesh collider against the mesh's convex hull. This stub uses
            // the mesh's local bounding box instead, so a ray can hit empty corners of the box.
            if (convex)
                return CastBox(ray, maxDistance, sharedMesh.bounds.center, sharedMesh.bounds.size, out hit);
            Vector3 o = transform.InverseTransformPoint(ray.origin), d = transform.InverseTransformPoint(ray.origin + ray.direction) - o;
            Vector3[] v = sharedMesh.verts;
            int[] tri = sharedMesh.tris;
            float best = maxDistance;
            int found = -1;
            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                Vector3 a = v[tri[i]], e1 = v[tri[i + 1]] - a, e2 = v[tri[i + 2]] - a, p = Vector3.Cross(d, e2);
                float det = Vector3.Dot(e1, p);
                if (Mathf.Abs(det) < 1E-12f)
                    continue;
                Vector3 s = o - a, q = Vector3.Cross(s, e1);
                float u = Vector3.Dot(s, p) / det, w = Vector3.Dot(d, q) / det, t = Vector3.Dot(e2, q) / det;
                if (u < 0f || w < 0f || u + w > 1f || t < 0f || t > best)
                    continue;
                best = t;
                found = i;
            }
            if (found < 0)
                return false;
            Vector3 n = Vector3.Cross(v[tri[found + 1]] - v[tri[found]], v[tri[found + 2]] - v[tri[found]]);
            hit.point = transform.TransformPoint(o + d * best);
            hit.normal = transform.TransformDirection(Vector3.Dot(n, d) > 0f ? -n : n).normalized;
            hit.distance = best;
            hit.collider = this;
            return true;
        }
    }

    public static class Physics
    {
        /// <summary>Collider poses are read from the transforms when a query runs, so there is nothing to sync.</summary>
        public static void SyncTransforms() { }
    }

    /// <summary>A rigid body moved once per frame by its velocities (forces, gravity, drag); no contacts.</summary>
    public class Rigidbody : Component
    {
        Vector3 force;
        public Vector3 angularVelocity;
        public float mass = 1f, drag, angularDrag = 0.05f;
        public bool useGravity = true;
        public Vector3 linearVelocity { get; set; }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force: this.force += force / mass; break;
                case ForceMode.Acceleration: this.force += force; break;
                case ForceMode.Impulse: linearVelocity += force / mass; break;
                case ForceMode.VelocityChange: linearVelocity += force; break;
            }
        }

        internal void Simulate(float dt)
        {
            // Gravity is fixed at (0, -9.81, 0) here, whereas Unity uses the configurable
            // Physics.gravity, which has that value by default.
            Vector3 acceleration = force + (useGravity ? new Vector3(0f, -9.81f, 0f) : Vector3.zero);
            force = Vector3.zero;
            if (dt <= 0f)
                return;
            linearVelocity = (linearVelocity + acceleration * dt) * Mathf.Clamp01(1f - drag * dt);
            angularVelocity *= Mathf.Clamp01(1f - angularDrag * dt);
            float angle = angularVelocity.magnitude * dt * Mathf.Rad2Deg;
            if (angle > 0f)
                transform.rotation = Quaternion.AngleAxis(angle, angularVelocity) * transform.rotation;
            transform.position += linearVelocity * dt;
        }
    }
}
