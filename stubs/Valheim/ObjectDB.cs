// Stand-in for the game's ObjectDB, Recipe, ZNetScene, Utils and its string hash (Valheim can't be had here).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    public void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            if (item) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject item) ? item : null;
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(se => se && se.NameHash() == nameHash);
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1, m_minStationLevel = 1, m_listSortWeight = 100;
    public bool m_enabled = true, m_requireOnlyOneIngredient, m_noCraftOnlyUpgrade;
    public float m_qualityResultAmountMultiplier = 1f;
    public CraftingStation m_craftingStation, m_repairStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    // Each quality level above the first needs one station level more.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetRequiredStationLevel(int quality) => System.Math.Max(1, m_minStationLevel) + quality - 1;

    public CraftingStation GetRequiredStation(int quality) => m_craftingStation ? m_craftingStation : quality > 1 ? m_repairStation : null;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    public void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
            if (prefab) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
}

public static class Utils
{
    // An instance's name without the "(Clone)" and the like that Instantiate adds.
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int cut = name.IndexOf('(');
        return cut < 0 ? name : name.Substring(0, cut).TrimEnd();
    }
}

public static class StringExtensionMethods
{
    // A hash that stays the same in every run and process, unlike string.GetHashCode.
    public static int GetStableHashCode(this string text)
    {
        // The game's own hash runs two such hashes over alternating characters and then combines
        // them, so for the same name this stub gives other values than the game does.
        unchecked
        {
            int hash = 5381;
            foreach (char c in text) hash = hash * 33 ^ c;
            return hash;
        }
    }
}
