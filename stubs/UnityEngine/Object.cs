// Stand-in for UnityEngine's Object base class (the engine can't be had here): names, live-object registry, destroy, Instantiate.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// Every object gets a creation-ordered id and a registry entry that Live walks;
    /// DestroyImmediate runs OnDestroyObject at once and destroys assets too, ignoring
    /// allowDestroyingAssets, which Unity requires before it will destroy an asset.
    /// </summary>
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        // Every created object that is not destroyed; weak, so unreferenced assets can be collected,
        // while GameObjects stay alive until destroyed, as scene objects do.
        static readonly ConditionalWeakTable<Object, object> live = new ConditionalWeakTable<Object, object>();
        static readonly HashSet<Object> kept = new HashSet<Object>(ReferenceEqualityComparer.Instance);
        static int nextId;
        int id;
        string objectName = "";
        internal bool destroyed;

        public Object() => Register();
        internal void Register() { id = System.Threading.Interlocked.Increment(ref nextId); live.AddOrUpdate(this, null); if (this is GameObject) lock (kept) kept.Add(this); }

        public virtual string name { get => objectName ?? ""; set => objectName = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public override string ToString() => name + " (" + GetType().FullName + ")";

        static bool Dead(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
        public override int GetHashCode() => id;

        // Stand-in: destruction happens at once (Unity defers Destroy to the end of the frame).
        public static void Destroy(Object obj) => DestroyImmediate(obj);
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) { if (!Dead(obj)) obj.OnDestroyObject(); }

        internal virtual void OnDestroyObject() { destroyed = true; live.Remove(this); lock (kept) kept.Remove(this); }

        internal static IEnumerable<Object> Live() => live.Select(p => p.Key).Where(o => !o.destroyed).OrderBy(o => o.id);

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Clone(original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Instantiate(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            T copy = (T)Cloner.Clone(original, parent, false);
            Transform t = copy is GameObject g ? g.transform : (copy as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return copy;
        }
        public static Object Instantiate(Object original) => Cloner.Clone(original, null, false);
    }
}
