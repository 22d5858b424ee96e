// Stand-in for the Unity engine (UnityEngine): colliders, rigidbodies, collisions and raycasts. There is no
// physics engine: the host moves things and hands the collisions on (GameObject.SendMessage); a raycast
// tests the colliders' axis-aligned bounds.
using System;
using System.Linq;

namespace UnityEngine
{
    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
        /// <summary>
        /// Gives "Layer " and the number for any layer, e.g. "Layer 8"; Unity gives the name set in
        /// the project, or an empty string for a layer with none.
        /// </summary>
        public static string LayerToName(int layer) => "Layer " + layer;
    }

    public struct Ray
    {
        public Vector3 origin;
        public Vector3 direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    }

    public struct RaycastHit
    {
        public float distance;
        public Collider collider;
    }

    public class Collider : Component
    {
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = new Vector3(1, 1, 1);
        /// <summary>
        /// The box only moves with the position: rotation and scale are not applied. Unity's bounds
        /// enclose the rotated, scaled box.
        /// </summary>
        public override Bounds bounds => new Bounds(transform.position + center, size);
    }

    public class TerrainCollider : Collider
    {
        public TerrainData terrainData;
        public override Bounds bounds => new Bounds(transform.position + terrainData.size * 0.5f, terrainData.size);
    }

    public class Rigidbody : Component
    {
        public float mass = 1f;
        public Vector3 velocity;
    }

    public struct ContactPoint
    {
        public Vector3 point;
        public Vector3 normal;
        public ContactPoint(Vector3 point, Vector3 normal) { this.point = point; this.normal = normal; }
    }

    public class Collision
    {
        private readonly ContactPoint[] _contacts;

        public Collision(Collider collider, Rigidbody rigidbody, params ContactPoint[] contacts)
        {
            this.collider = collider;
            this.rigidbody = rigidbody;
            _contacts = contacts;
        }

        public Collider collider { get; }
        public Rigidbody rigidbody { get; }
        public int contactCount => _contacts.Length;
        public ContactPoint GetContact(int index) => _contacts[index];

        public int GetContacts(ContactPoint[] contacts)
        {
            int n = Math.Min(contacts.Length, _contacts.Length);
            Array.Copy(_contacts, contacts, n);
            return n;
        }
    }

    public static class Physics
    {
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = new RaycastHit { distance = float.PositiveInfinity };
            foreach (var c in Object.FindObjectsOfType<Collider>().Where(c => (layerMask & (1 << c.gameObject.layer)) != 0))
            {
                // Entry gives 0 when the origin lies inside the box, so such a collider is hit at
                // distance 0; Unity's raycast does not report a collider that the ray starts
                // inside.
                float d = Entry(ray, c.bounds);
                if (d <= maxDistance && d < hitInfo.distance)
                {
                    hitInfo = new RaycastHit { distance = d, collider = c };
                }
            }
            return hitInfo.collider != null;
        }

        // Distance along the ray to where it enters the box (slab test), infinity where it misses
        private static float Entry(Ray ray, Bounds b)
        {
            float near = 0f, far = float.PositiveInfinity;
            float[] o = { ray.origin.x, ray.origin.y, ray.origin.z };
            float[] d = { ray.direction.x, ray.direction.y, ray.direction.z };
            float[] min = { b.min.x, b.min.y, b.min.z };
            float[] max = { b.max.x, b.max.y, b.max.z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-8f)
                {
                    if (o[i] < min[i] || o[i] > max[i]) return float.PositiveInfinity;
                    continue;
                }
                float t1 = (min[i] - o[i]) / d[i], t2 = (max[i] - o[i]) / d[i];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
            }
            return near <= far ? near : float.PositiveInfinity;
        }
    }
}
