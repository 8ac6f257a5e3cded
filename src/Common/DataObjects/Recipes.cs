using System.Collections.Generic;

namespace RecipeManager.Common.DataObjects;

/// <summary>What a *Recipes.yaml file holds: its entries by name.</summary>
public class RecipeModificationCollection
{
    public Dictionary<string, RecipeModification> RecipeModifications = new Dictionary<string, RecipeModification>();
}

// Disable comes first: an entry's default action leaves its recipe off (see RecipeFields.Resolve).
public enum Action
{
    Disable,
    Add,
    Modify
}

public class RecipeModification
{
    public Action action;
    // The item the recipe crafts.
    public string prefab;
    public string recipeName;
    public bool? enabled;
    public bool? upgradeOnly;
    public int? listSortWeight;
    public float? qualityResultAmountMultiplier;
    public short? craftAmount;
    public short? minStationLevel;
    // The highest station level the recipe asks for (the RecipeStationLevelCap patch).
    public short? maxStationLevel;
    public string craftedAt;
    public string repairAt;
    public SimpleRecipe recipe;
}

public class SimpleRecipe
{
    public bool noRecipeCost;
    public bool? anyOneResource;
    public List<Ingrediant> ingredients;
}

public class Ingrediant
{
    public string prefab;
    public short? craftCost;
    public short? upgradeCost;
    // Upgrade level to amount, for levels 2 and up (the RecipeUpgradeCosts patch).
    public Dictionary<int, int> upgradeCosts;
    public bool? upgraderResource;
    public bool? recover;
    public int? anyOneExtraAmount;
}
