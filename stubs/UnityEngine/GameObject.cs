// Stand-in for UnityEngine's GameObject (the engine can't be had here): components, activity, layer and tag.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Keeps its Transform first and added components after it; AddComponent runs no Awake,
    /// OnEnable or Start and SetActive no OnEnable or OnDisable, unlike Unity.
    /// </summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        /// <summary>
        /// Takes any string, whereas Unity throws for a tag the project doesn't define.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string tag) => this.tag == tag;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => active = value;

        internal Component Attach(Component c) { c.go = this; components.Add(c); return c; }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type) => Attach((Component)Activator.CreateInstance(type, true));

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c) && c);
        public T[] GetComponents<T>() => components.Where(c => c is T && c).Cast<T>().ToArray();
        public Component[] GetComponents(Type type) => components.Where(c => type.IsInstanceOfType(c) && c).ToArray();

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var found = new List<Component>();
            void Walk(GameObject g)
            {
                if (!includeInactive && !g.activeSelf) return;
                found.AddRange(g.GetComponents(type));
                foreach (Transform child in g.transform) Walk(child.gameObject);
            }
            if (includeInactive || activeInHierarchy) Walk(this);
            return found.ToArray();
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
                if ((includeInactive || t.gameObject.activeInHierarchy) && t.gameObject.GetComponent<T>() is T found) return found;
            return default;
        }

        public static GameObject Find(string name) => Live().OfType<GameObject>().FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        internal override void OnDestroyObject()
        {
            foreach (Transform child in transform.Cast<Transform>().ToList()) child.gameObject.OnDestroyObject();
            transform.SetParent(null);
            foreach (Component c in components.ToList()) c.OnDestroyObject();
            base.OnDestroyObject();
        }
    }
}
