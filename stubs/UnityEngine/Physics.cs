// Stand-in for UnityEngine's colliders, raycasts, layers and Resources (the engine can't be had here): no physics is simulated.
using System;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Colliders offer only a world box built from the eight transformed corners of their local
    /// shape, and raycasts test that box, so a rotated box catches rays that Unity's exact shape
    /// test would miss; no physics runs.
    /// </summary>
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        protected virtual Bounds Local => new Bounds();

        // The world-space box around the collider's local shape.
        public Bounds bounds
        {
            get
            {
                Bounds local = Local, world = new Bounds(transform.TransformPoint(local.min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    world.Encapsulate(transform.TransformPoint(new Vector3((i & 1) == 0 ? local.min.x : local.max.x, (i & 2) == 0 ? local.min.y : local.max.y, (i & 4) == 0 ? local.min.z : local.max.z)));
                return world;
            }
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        protected override Bounds Local => new Bounds(center, size);
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
    }

    public static class Physics
    {
        // Stand-in: the ray is tested against each active collider's world box (no physics engine here).
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            Vector3 d = direction.normalized;
            foreach (Collider c in Object.Live().OfType<Collider>())
            {
                if (!c.enabled || !c.gameObject.activeInHierarchy || (layerMask & 1 << c.gameObject.layer) == 0) continue;
                Bounds b = c.bounds;
                // Starting at zero makes a ray that begins inside a box hit it at distance zero,
                // while Unity ignores colliders that hold the ray's origin.
                float near = 0, far = maxDistance;
                for (int axis = 0; axis < 3 && near <= far; axis++)
                {
                    float o = axis == 0 ? origin.x : axis == 1 ? origin.y : origin.z, v = axis == 0 ? d.x : axis == 1 ? d.y : d.z;
                    float lo = axis == 0 ? b.min.x : axis == 1 ? b.min.y : b.min.z, hi = axis == 0 ? b.max.x : axis == 1 ? b.max.y : b.max.z;
                    if (Mathf.Abs(v) < 1e-8f) { if (o < lo || o > hi) far = -1; continue; }
                    float t1 = (lo - o) / v, t2 = (hi - o) / v;
                    near = Mathf.Max(near, Mathf.Min(t1, t2));
                    far = Mathf.Min(far, Mathf.Max(t1, t2));
                }
                if (near <= far && (hitInfo.collider == null || near < hitInfo.distance))
                    hitInfo = new RaycastHit { collider = c, distance = near, point = origin + d * near };
            }
            return hitInfo.collider != null;
        }
    }

    public struct LayerMask
    {
        // The game's layer names by number.
        static readonly string[] names = new string[32];
        static LayerMask()
        {
            string[] used = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null, "effect", "character", "piece", "terrain",
                "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_ghost", "hitbox", "skybox", "Default_small",
                "WaterVolume", "weapon", "blocker", "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", "smoke" };
            used.CopyTo(names, 0);
        }

        public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? names[layer] ?? "" : "";
        public static int GetMask(params string[] layerNames) => layerNames.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (m, l) => m | 1 << l);
    }

    public static class Resources
    {
        // Every live object of the type, active or not, scene object or asset.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live().OfType<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.Live().Where(type.IsInstanceOfType).ToArray();
    }
}
