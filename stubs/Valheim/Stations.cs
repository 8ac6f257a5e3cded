// Stand-in for the game's converting stations: Smelter, CookingStation, Fermenter and Incinerator (Valheim can't be had here).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Smelter : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from, m_to;
    }

    public string m_name = "Smelter";
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10, m_maxFuel = 10, m_fuelPerProduct = 4;
    public float m_secPerProduct = 10f;
    public bool m_spawnStack, m_requiresRoof;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    /// <summary>
    /// The queue and the bake time live only in this component here. The game keeps both in the
    /// smelter's ZDO, so they are saved with it and shared over the network.
    /// </summary>
    readonly List<string> m_queue = new List<string>();
    float m_bakeTime;

    public ZNetView m_nview => GetComponent<ZNetView>();

    public ItemConversion GetItemConversion(string itemName) => m_conversion.Find(c => c.m_from && c.m_from.gameObject.name == itemName);

    // Stand-in for feeding the smelter: an ore it converts goes into its queue, while there is room.
    public bool AddOre(string name)
    {
        if (GetItemConversion(name) == null || m_queue.Count >= m_maxOre) return false;
        m_queue.Add(name);
        return true;
    }

    public bool AddFuel()
    {
        float fuel = m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);
        if (fuel + 1f > m_maxFuel) return false;
        m_nview.GetZDO().Set(ZDOVars.s_fuel, fuel + 1f);
        return true;
    }

    public int GetQueueSize() => m_queue.Count;

    // Runs the smelter for some seconds: each m_secPerProduct turns the next ore into its product, burning fuel.
    // Products spawn one by one, or gather to spawn as one stack when the smelter is emptied (m_spawnStack).
    public void UpdateSmelter(float seconds)
    {
        ZDO zdo = m_nview.GetZDO();
        for (m_bakeTime += seconds; m_queue.Count > 0 && m_bakeTime >= m_secPerProduct; m_bakeTime -= m_secPerProduct)
        {
            float fuel = zdo.GetFloat(ZDOVars.s_fuel);
            if (m_fuelItem && fuel < m_fuelPerProduct) break;
            if (m_fuelItem) zdo.Set(ZDOVars.s_fuel, fuel - m_fuelPerProduct);
            string ore = m_queue[0];
            m_queue.RemoveAt(0);
            if (!m_spawnStack)
            {
                Spawn(ore, 1);
                continue;
            }
            if (zdo.GetString(ZDOVars.s_spawnOre) != ore) EmptyProcessed();
            zdo.Set(ZDOVars.s_spawnOre, ore);
            zdo.Set(ZDOVars.s_spawnAmount, zdo.GetInt(ZDOVars.s_spawnAmount) + 1);
        }
        if (m_queue.Count == 0) m_bakeTime = 0f;
    }

    public void EmptyProcessed()
    {
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetInt(ZDOVars.s_spawnAmount) > 0) Spawn(zdo.GetString(ZDOVars.s_spawnOre), zdo.GetInt(ZDOVars.s_spawnAmount));
        zdo.Set(ZDOVars.s_spawnAmount, 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetProcessedQueueSize() => m_nview.GetZDO().GetInt(ZDOVars.s_spawnAmount);

    // Drops a stack of the ore's product in front of the smelter.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn(string ore, int stack)
    {
        ItemConversion conversion = GetItemConversion(ore);
        if (conversion == null) return;
        GameObject drop = Instantiate(conversion.m_to.gameObject, transform.position + transform.forward, Quaternion.identity);
        drop.SetActive(true);
        drop.GetComponent<ItemDrop>().m_itemData.m_stack = stack;
    }
}

public class CookingStation : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from, m_to;
        public float m_cookTime = 10f;
    }

    public string m_name = "CookingStation";
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ItemDrop m_overCookedItem, m_fuelItem;
    public int m_maxFuel = 10;
    public float m_secPerFuel = 5000f;
    public bool m_requireFire = true;
}

public class Fermenter : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from, m_to;
        public int m_producedItems = 4;
    }

    public string m_name = "Fermentation barrel";
    public float m_fermentationDuration = 2400f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

public class Incinerator : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }

    [Serializable]
    public class IncineratorConversion
    {
        public List<Requirement> m_requirements = new List<Requirement>();
        public ItemDrop m_result;
        public int m_resultAmount = 1, m_priority;
        public bool m_requireOnlyOneIngredient;
    }

    public List<IncineratorConversion> m_conversions = new List<IncineratorConversion>();
    public ItemDrop m_defaultResult;
    public int m_defaultCost = 1;
}
