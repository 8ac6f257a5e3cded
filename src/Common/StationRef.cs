using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace RecipeManager.Common;

/*Resolves whatever a config recipe wrote as a crafting station into the CraftingStation
 *the game expects, whether it was written as the prefab name or as the station's m_name.
 *
 *A recipe that names something which is neither simply will not count as crafting there.
 */
internal static class StationRef
{
    /// <summary>
    /// Compared after trimming and without regard to case; see IsNone.
    /// </summary>
    internal const string None = "none";

    private static Dictionary<string, CraftingStation> byToken;
    private static int indexedPrefabCount = -1;

    /*The value which asks for a recipe that never needs a station, which is different
     *from not writing a station at all: no value means "use the default", this means
     *"there isn't one".
     */
    internal static bool IsNone(string value)
    {
        // Null is not "none". Null means no station was written at all.
        return value != null && string.Equals(value.Trim(), None, StringComparison.OrdinalIgnoreCase);
    }

    internal static CraftingStation Resolve(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            // Null or empty gives the same result as a name that matches nothing.
            return null;
        }
        // Trimmed so spaces around the value in a config do not stop a match.
        string wanted = value.Trim();

        //A station from another mod that is loaded but has not been spawned yet is still in the
        //prefab list, so this covers it whether or not it is in a world.
        CraftingStation station = FromPrefab(wanted);
        if (station != null)
        {
            return station;
        }

        Dictionary<string, CraftingStation> index = TokenIndex();

        /*m_name is whatever the game knows the station by, so it is what a config is most
         *likely to copy. It is usually a $piece token, so the name is also tried with "$"
         *and "$piece_" in front, and as a prefab with "piece_" in front.
         */
        if (index.TryGetValue(wanted, out station))
        {
            return station;
        }
        // A value that already starts with "$" is not given another prefix. For example, "forge"
        // is tried as the prefab "forge", then as the m_name "forge", "$forge" and "$piece_forge",
        // and then as the prefab "piece_forge".
        if (!wanted.StartsWith("$", StringComparison.Ordinal))
        {
            if (index.TryGetValue("$" + wanted, out station))
            {
                return station;
            }
            if (index.TryGetValue("$piece_" + wanted, out station))
            {
                return station;
            }
            station = FromPrefab("piece_" + wanted);
            if (station != null)
            {
                return station;
            }
        }
        return null;
    }

    /*The value to write back: the station's prefab name, without any "(Clone)" suffix,
     *which Resolve reads back unchanged.
     *Null means there is nothing to call it.
     */
    internal static string NameOf(CraftingStation station)
    {
        return station == null ? null : PrefabNameOf(station.gameObject);
    }

    internal static string PrefabNameOf(GameObject go)
    {
        string name = go.name;
        // For example, "forge(Clone)" becomes "forge".
        return name.EndsWith("(Clone)", StringComparison.Ordinal) ? name.Substring(0, name.Length - "(Clone)".Length) : name;
    }

    private static CraftingStation FromPrefab(string name)
    {
        // Jotunn's lookup comes first. The scene list is then searched without regard to case, so
        // "Forge" still finds "forge" once the scene exists.
        GameObject prefab = PrefabManager.Instance.GetPrefab(name);
        if (prefab == null && ZNetScene.instance != null)
        {
            foreach (GameObject candidate in ZNetScene.instance.m_prefabs)
            {
                if (candidate != null && string.Equals(candidate.name, name, StringComparison.OrdinalIgnoreCase))
                {
                    prefab = candidate;
                    break;
                }
            }
        }
        // A prefab with no CraftingStation gives null, so Resolve goes on to try the other forms.
        return prefab == null ? null : prefab.GetComponent<CraftingStation>();
    }

    /*Every station we can see, by its m_name. In game that is the scene's prefab list;
     *before the scene exists, Resources.FindObjectsOfTypeAll is the fallback. Spawned
     *copies ending in "(Clone)" are skipped.
     *
     *Rebuilt whenever the prefab list changes size, because a mod can add its own station
     *partway through.
     */
    private static Dictionary<string, CraftingStation> TokenIndex()
    {
        int count = ZNetScene.instance != null ? ZNetScene.instance.m_prefabs.Count : -1;
        // The cached index is reused only while the scene exists and its prefab count has not
        // changed. Before the scene exists the count is -1, so the index is rebuilt on every call.
        if (byToken != null && count == indexedPrefabCount && count >= 0)
        {
            return byToken;
        }

        // Keys ignore case, so "$Piece_Forge" finds "$piece_forge".
        byToken = new Dictionary<string, CraftingStation>(StringComparer.OrdinalIgnoreCase);
        indexedPrefabCount = count;

        IEnumerable<CraftingStation> stations;
        if (ZNetScene.instance != null)
        {
            List<CraftingStation> list = new List<CraftingStation>();
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                CraftingStation station = prefab != null ? prefab.GetComponent<CraftingStation>() : null;
                if (station != null)
                {
                    list.Add(station);
                }
            }
            stations = list;
        }
        else
        {
            stations = Resources.FindObjectsOfTypeAll<CraftingStation>();
        }

        foreach (CraftingStation station in stations)
        {
            if (station == null || string.IsNullOrEmpty(station.m_name))
            {
                continue;
            }
            // Spawned copies are left out so the index points at prefabs, whose names NameOf
            // writes back.
            if (station.gameObject.name.EndsWith("(Clone)", StringComparison.Ordinal))
            {
                continue;
            }
            // When two stations share an m_name, the first one in the list wins.
            if (!byToken.ContainsKey(station.m_name))
            {
                byToken.Add(station.m_name, station);
            }
        }
        return byToken;
    }
}
