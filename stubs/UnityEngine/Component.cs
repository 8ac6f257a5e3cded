// Stand-in for UnityEngine's Component, Behaviour, MonoBehaviour and ScriptableObject (the engine can't be had here).
using System;
using System.Collections;

namespace UnityEngine
{
    /// <summary>
    /// Forwards lookups to the owning GameObject; destroying a MonoBehaviour calls its OnDestroy
    /// even when it was never active, whereas Unity skips it then.
    /// </summary>
    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public override string name { get => go?.name; set { if (go != null) go.name = value; } }
        public string tag { get => go.tag; set => go.tag = value; }
        public bool CompareTag(string tag) => go.CompareTag(tag);

        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public Component[] GetComponents(Type type) => go.GetComponents(type);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);

        // Destroying a MonoBehaviour (or its GameObject) calls its OnDestroy, as the engine does.
        internal override void OnDestroyObject()
        {
            if (this is MonoBehaviour) GetType().GetMethod("OnDestroy", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(this, null);
            go?.components.Remove(this);
            base.OnDestroyObject();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Starts even on an inactive GameObject, which Unity refuses.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.Start(routine, this);
        public void StopCoroutine(Coroutine routine) => EngineLoop.Stop(routine);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }
}
