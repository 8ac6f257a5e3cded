// Stand-in for Jotunn's ItemManager, CustomItem, CustomRecipe and their configs (Jotunn can't be had here).
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class ItemManager
    {
        public static ItemManager Instance { get; private set; } = new ItemManager();
        public static event Action OnItemsRegistered;

        readonly List<CustomItem> items = new List<CustomItem>();
        readonly List<CustomRecipe> recipes = new List<CustomRecipe>();

        public bool AddItem(CustomItem item)
        {
            if (!item.IsValid() || PrefabManager.Instance.Prefabs.ContainsKey(item.ItemPrefab.name)) return false;
            items.Add(item);
            PrefabManager.Instance.Prefabs.Add(item.ItemPrefab.name, item.ItemPrefab);
            return true;
        }

        public bool AddRecipe(CustomRecipe recipe)
        {
            if (recipe.Recipe == null || recipes.Any(r => r.Recipe.name == recipe.Recipe.name)) return false;
            recipes.Add(recipe);
            return true;
        }

        // Puts the custom items and recipes into the ObjectDB that just woke, then tells the listeners.
        internal void Register(ObjectDB db)
        {
            foreach (CustomItem item in items)
                if (!db.m_items.Contains(item.ItemPrefab)) db.m_items.Add(item.ItemPrefab);
            foreach (CustomRecipe recipe in recipes)
            {
                recipe.FixReferences();
                if (!db.m_recipes.Contains(recipe.Recipe)) db.m_recipes.Add(recipe.Recipe);
            }
            db.UpdateRegisters();
            OnItemsRegistered?.Invoke();
        }

        internal static void Reset() { Instance = new ItemManager(); OnItemsRegistered = null; }
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        /// <summary>
        /// fixReference is ignored here and nothing in the prefab is resolved; in Jotunn, true has
        /// the prefab's mock references resolved to the game's objects.
        /// </summary>
        public CustomItem(GameObject itemPrefab, bool fixReference) { ItemPrefab = itemPrefab; }
        public GameObject ItemPrefab { get; }
        public bool IsValid() => ItemPrefab && ItemPrefab.GetComponent<ItemDrop>();
    }

    public class CustomRecipe
    {
        readonly RecipeConfig config;

        // The recipe is built at once; names that can't be found yet are looked up again when it registers.
        public CustomRecipe(RecipeConfig recipeConfig)
        {
            config = recipeConfig;
            Recipe = ScriptableObject.CreateInstance<Recipe>();
            Recipe.name = config.Name ?? "Recipe_" + config.Item;
            Recipe.m_amount = config.Amount;
            Recipe.m_enabled = config.Enabled;
            Recipe.m_minStationLevel = config.MinStationLevel;
            Recipe.m_requireOnlyOneIngredient = config.RequireOnlyOneIngredient;
            Recipe.m_resources = config.Requirements
                .Select(r => new Piece.Requirement { m_amount = r.Amount, m_amountPerLevel = r.AmountPerLevel, m_recover = true }).ToArray();
            FixReferences();
        }

        public Recipe Recipe { get; }

        internal void FixReferences()
        {
            if (!Recipe.m_item) Recipe.m_item = Find<ItemDrop>(config.Item);
            if (!Recipe.m_craftingStation) Recipe.m_craftingStation = Find<CraftingStation>(config.CraftingStation);
            if (!Recipe.m_repairStation) Recipe.m_repairStation = Find<CraftingStation>(config.RepairStation);
            for (int i = 0; i < Recipe.m_resources.Length && i < config.Requirements.Length; i++)
                if (!Recipe.m_resources[i].m_resItem) Recipe.m_resources[i].m_resItem = Find<ItemDrop>(config.Requirements[i].Item);
        }

        static T Find<T>(string name) where T : Component
        {
            GameObject prefab = Managers.PrefabManager.Instance.GetPrefab(name);
            return prefab ? prefab.GetComponent<T>() : null;
        }
    }
}

namespace Jotunn.Configs
{
    public class RecipeConfig
    {
        public string Name { get; set; }
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public string CraftingStation { get; set; }
        public string RepairStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public bool RequireOnlyOneIngredient { get; set; }
        public bool Enabled { get; set; } = true;
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    public class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; }
        public int AmountPerLevel { get; set; }
        public bool IsValid() => !string.IsNullOrEmpty(Item) && (Amount > 0 || AmountPerLevel > 0);
    }
}
