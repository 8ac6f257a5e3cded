// Stand-in for Jotunn's PrefabManager (Jotunn can't be had here): finds and clones the game's prefabs.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; private set; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;

        // The prefabs registered through ItemManager and PieceManager, by name.
        internal readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();

        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (Prefabs.TryGetValue(name, out GameObject prefab) && prefab) return prefab;
            if (ZNetScene.instance && (prefab = ZNetScene.instance.GetPrefab(name))) return prefab;
            if (ObjectDB.instance && (prefab = ObjectDB.instance.GetItemPrefab(name))) return prefab;
            return Cache.GetPrefab<GameObject>(name);
        }

        public GameObject CreateClonedPrefab(string name, string baseName) => CreateClonedPrefab(name, GetPrefab(baseName));

        // A copy of the whole prefab under the new name, kept inactive as a prefab.
        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            if (!prefab) return null;
            GameObject clone = Object.Instantiate(prefab);
            clone.SetActive(false);
            clone.name = name;
            return clone;
        }

        internal static void Reset() { Instance = new PrefabManager(); OnVanillaPrefabsAvailable = null; }
        internal static void VanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        // Every loaded object of a type, the first one of each name.
        public static class Cache
        {
            public static T GetPrefab<T>(string name) where T : Object =>
                name != null && GetPrefabs(typeof(T)).TryGetValue(name, out Object found) ? (T)found : null;

            public static Dictionary<string, Object> GetPrefabs(Type type)
            {
                var found = new Dictionary<string, Object>();
                foreach (Object o in Resources.FindObjectsOfTypeAll(type)) found.TryAdd(o.name, o);
                return found;
            }
        }
    }
}
