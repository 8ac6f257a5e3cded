using System.Collections.Generic;
using Jotunn.Managers;
using RecipeManager.Common;
using RecipeManager.Common.DataObjects;
using UnityEngine;
using Logger = RecipeManager.Common.Logger;

namespace RecipeManager
{
    /// <summary>
    /// Keeps the station conversion entries read from configuration and what each of them did, and puts
    /// them onto the game's stations, keeping each station's own values so a revert puts them back.
    /// </summary>
    internal static class ConversionUpdater
    {
        public static Dictionary<string, ConversionModification> ConversionsToModify = new Dictionary<string, ConversionModification>();
        public static List<TrackedConversion> TrackedConversions = new List<TrackedConversion>();

        /// <summary>Every station field an entry can change, on whichever kind of station has it.</summary>
        private static readonly string[] StationFields = { "m_conversion", "m_conversions", "m_fuelItem", "m_overCookedItem", "m_maxOre", "m_maxFuel",
            "m_fuelPerProduct", "m_secPerProduct", "m_secPerFuel", "m_spawnStack", "m_requiresRoof", "m_requireFire", "m_fermentationDuration",
            "m_defaultResult", "m_defaultCost" };

        /// <summary>Each changed station's values from before the first entry changed it.</summary>
        private static readonly Dictionary<MonoBehaviour, FieldSnapshot> Originals = new Dictionary<MonoBehaviour, FieldSnapshot>();

        /// <summary>Puts the game's stations back, then applies every entry again.</summary>
        public static void Reapply()
        {
            Revert();
            if (ObjectDB.instance != null)
            {
                int applied = 0;
                foreach (KeyValuePair<string, ConversionModification> entry in ConversionsToModify)
                {
                    if (entry.Value != null && Apply(entry.Key, entry.Value)) applied++;
                }
                if (ConversionsToModify.Count > 0) Logger.LogInfo($"Applied {applied} of {ConversionsToModify.Count} conversion entries.");
            }
            // The smelter amounts just recorded decide whether SmelterOutputAmount is wanted.
            PatchManager.Refresh();
        }

        /// <summary>Puts every changed station back as the game made it and forgets what the entries did.</summary>
        public static void Revert()
        {
            foreach (KeyValuePair<MonoBehaviour, FieldSnapshot> original in Originals) original.Value.WriteTo(original.Key);
            Originals.Clear();
            TrackedConversions.Clear();
        }

        private static bool Apply(string key, ConversionModification mod)
        {
            GameObject prefab = string.IsNullOrEmpty(mod.prefab) ? null : PrefabManager.Instance.GetPrefab(mod.prefab);
            if (prefab == null)
            {
                Logger.LogWarning($"Conversion modification '{key}' changes {mod.prefab}, which is not a prefab in this game. It will be skipped.");
                return false;
            }
            MonoBehaviour station = prefab.GetComponent<Smelter>();
            ConversionType type = ConversionType.Smelter;
            if (station == null) { station = prefab.GetComponent<CookingStation>(); type = ConversionType.CookingStation; }
            if (station == null) { station = prefab.GetComponent<Fermenter>(); type = ConversionType.Fermenter; }
            if (station == null) { station = prefab.GetComponent<Incinerator>(); type = ConversionType.Incinerator; }
            if (station == null)
            {
                Logger.LogWarning($"Conversion modification '{key}' changes {prefab.name}, which is not a smelter, cooking station, fermenter or incinerator. It will be skipped.");
                return false;
            }
            if (type == ConversionType.Incinerator && mod.action != ConversionAction.Modify)
            {
                Logger.LogWarning($"Conversion modification '{key}' adds or removes conversions on {prefab.name}, an incinerator, which takes them from incineratorConversions in a Modify entry. It will be skipped.");
                return false;
            }
            if (!Originals.ContainsKey(station)) Originals[station] = FieldSnapshot.Of(station, StationFields);
            List<ConversionDef> done = null;
            if (mod.action == ConversionAction.Modify)
            {
                Modify(key, station, mod);
            }
            else
            {
                done = new List<ConversionDef>();
                foreach (ConversionDef def in mod.conversions ?? new List<ConversionDef>())
                {
                    if (def != null && (mod.action == ConversionAction.Add ? Add(key, station, def) : Remove(key, station, def))) done.Add(def);
                }
            }
            TrackedConversions.Add(new TrackedConversion { key = key, prefab = prefab.name, action = mod.action, convertType = type, conversions = done });
            return true;
        }

        /// <summary>
        /// Puts the conversion in, or in place of the one from the same item; a value the entry leaves out
        /// keeps the replaced conversion's.
        /// </summary>
        private static bool Add(string key, MonoBehaviour station, ConversionDef def)
        {
            ItemDrop from = Item(key, def.fromPrefab), to = Item(key, def.toPrefab);
            if (from == null || to == null) return false;
            switch (station)
            {
                case Smelter smelter:
                    Put(smelter.m_conversion, new Smelter.ItemConversion { m_from = from, m_to = to }, c => c.m_from);
                    break;
                case CookingStation cooking:
                    CookingStation.ItemConversion cook = new CookingStation.ItemConversion { m_from = from, m_to = to };
                    CookingStation.ItemConversion cooked = Put(cooking.m_conversion, cook, c => c.m_from);
                    cook.m_cookTime = def.cookTime ?? cooked?.m_cookTime ?? cook.m_cookTime;
                    break;
                case Fermenter fermenter:
                    Fermenter.ItemConversion ferment = new Fermenter.ItemConversion { m_from = from, m_to = to };
                    Fermenter.ItemConversion fermented = Put(fermenter.m_conversion, ferment, c => c.m_from);
                    ferment.m_producedItems = def.amount ?? fermented?.m_producedItems ?? ferment.m_producedItems;
                    break;
            }
            return true;
        }

        /// <summary>
        /// Puts the conversion in place of the one from the same item, else at the end, and gives the one
        /// it replaced. A new object rather than a changed one, so the station's kept values stay as they were.
        /// </summary>
        private static T Put<T>(List<T> conversions, T conversion, System.Func<T, ItemDrop> from) where T : class
        {
            int index = conversions.FindIndex(c => from(c) != null && from(c).name == from(conversion).name);
            if (index < 0)
            {
                conversions.Add(conversion);
                return null;
            }
            T replaced = conversions[index];
            conversions[index] = conversion;
            return replaced;
        }

        private static bool Remove(string key, MonoBehaviour station, ConversionDef def)
        {
            int removed = station switch
            {
                Smelter smelter => smelter.m_conversion.RemoveAll(c => IsFrom(c.m_from, def.fromPrefab)),
                CookingStation cooking => cooking.m_conversion.RemoveAll(c => IsFrom(c.m_from, def.fromPrefab)),
                Fermenter fermenter => fermenter.m_conversion.RemoveAll(c => IsFrom(c.m_from, def.fromPrefab)),
                _ => 0
            };
            if (removed == 0) Logger.LogWarning($"Conversion modification '{key}' removes the conversion from {def.fromPrefab}, which {Utils.GetPrefabName(station.gameObject)} does not have.");
            return removed > 0;
        }

        private static bool IsFrom(ItemDrop item, string name) => item != null && item.name == name;

        /// <summary>Sets the settings the entry gives that this kind of station has.</summary>
        private static void Modify(string key, MonoBehaviour station, ConversionModification mod)
        {
            switch (station)
            {
                case Smelter smelter:
                    if (mod.fuelItem != null) smelter.m_fuelItem = Item(key, mod.fuelItem) ?? smelter.m_fuelItem;
                    smelter.m_maxOre = mod.maxOres ?? smelter.m_maxOre;
                    smelter.m_maxFuel = mod.maxFuel ?? smelter.m_maxFuel;
                    smelter.m_fuelPerProduct = mod.fuelPerProduct ?? smelter.m_fuelPerProduct;
                    smelter.m_secPerProduct = mod.conversionTime ?? smelter.m_secPerProduct;
                    smelter.m_spawnStack = mod.spawnStack ?? smelter.m_spawnStack;
                    smelter.m_requiresRoof = mod.requiresRoof ?? smelter.m_requiresRoof;
                    break;
                case CookingStation cooking:
                    if (mod.fuelItem != null) cooking.m_fuelItem = Item(key, mod.fuelItem) ?? cooking.m_fuelItem;
                    if (mod.overCookedItem != null) cooking.m_overCookedItem = Item(key, mod.overCookedItem) ?? cooking.m_overCookedItem;
                    cooking.m_maxFuel = mod.maxFuel ?? cooking.m_maxFuel;
                    cooking.m_secPerFuel = mod.secPerFuel ?? cooking.m_secPerFuel;
                    cooking.m_requireFire = mod.requiresFire ?? cooking.m_requireFire;
                    break;
                case Fermenter fermenter:
                    fermenter.m_fermentationDuration = mod.conversionTime ?? fermenter.m_fermentationDuration;
                    break;
                case Incinerator incinerator:
                    if (mod.defaultResult != null) incinerator.m_defaultResult = Item(key, mod.defaultResult) ?? incinerator.m_defaultResult;
                    incinerator.m_defaultCost = mod.defaultCost ?? incinerator.m_defaultCost;
                    if (mod.incineratorConversions != null) incinerator.m_conversions = IncineratorConversions(key, mod.incineratorConversions);
                    break;
            }
        }

        /// <summary>An incinerator's whole conversion list; a conversion whose result is no item is left out, and so is such an ingredient.</summary>
        private static List<Incinerator.IncineratorConversion> IncineratorConversions(string key, List<IncineratorConversionDef> defs)
        {
            List<Incinerator.IncineratorConversion> conversions = new List<Incinerator.IncineratorConversion>();
            foreach (IncineratorConversionDef def in defs)
            {
                ItemDrop result = Item(key, def.result);
                if (result == null) continue;
                Incinerator.IncineratorConversion conversion = new Incinerator.IncineratorConversion { m_result = result, m_resultAmount = def.resultAmount, m_priority = def.priority, m_requireOnlyOneIngredient = def.anyOneIngredient };
                foreach (IncineratorIngredientDef ingredient in def.ingredients ?? new List<IncineratorIngredientDef>())
                {
                    ItemDrop item = Item(key, ingredient.prefab);
                    if (item != null) conversion.m_requirements.Add(new Incinerator.Requirement { m_resItem = item, m_amount = ingredient.amount });
                }
                conversions.Add(conversion);
            }
            return conversions;
        }

        /// <summary>The game's item with this name, or null with a warning naming the entry.</summary>
        private static ItemDrop Item(string key, string name)
        {
            ItemDrop item = RecipeBuilder.ResolveItem(name);
            if (item == null) Logger.LogWarning($"Conversion modification '{key}' uses the item '{name}', which is not an item in this game. That part of it is skipped.");
            return item;
        }

        /// <summary>
        /// How many items the smelter makes from one input of this conversion: the amount of the
        /// last entry that added it to this smelter's prefab, else 1.
        /// </summary>
        public static int SmelterAmount(Smelter smelter, Smelter.ItemConversion conversion)
        {
            if (smelter == null || conversion == null || conversion.m_from == null) return 1;
            string prefab = Utils.GetPrefabName(smelter.gameObject);
            int amount = 1;
            foreach (TrackedConversion tracked in TrackedConversions)
            {
                if (tracked.convertType != ConversionType.Smelter || tracked.action != ConversionAction.Add || tracked.prefab != prefab || tracked.conversions == null) continue;
                ConversionDef def = tracked.conversions.Find(c => c.fromPrefab == conversion.m_from.name);
                if (def != null) amount = def.amount ?? 1;
            }
            return amount < 1 ? 1 : amount;
        }
    }
}
