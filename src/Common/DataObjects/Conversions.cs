using System.Collections.Generic;

namespace RecipeManager.Common.DataObjects;

/// <summary>What a *Conversions.yaml file holds: its entries by name.</summary>
public class ConversionModificationCollection
{
    public Dictionary<string, ConversionModification> ConversionModifications = new Dictionary<string, ConversionModification>();
}

public enum ConversionAction
{
    Add,
    Modify,
    Remove
}

// The kind of station a conversion entry's prefab is.
public enum ConversionType
{
    Smelter,
    CookingStation,
    Fermenter,
    Incinerator
}

public class ConversionModification
{
    public ConversionAction action;
    // The station's prefab.
    public string prefab;
    // Added by an Add, taken off by a Remove.
    public List<ConversionDef> conversions;
    public string fuelItem;
    public string overCookedItem;
    public int? maxOres;
    public int? maxFuel;
    public int? fuelPerProduct;
    public float? conversionTime;
    public float? secPerFuel;
    public bool? spawnStack;
    public bool? requiresRoof;
    public bool? requiresFire;
    // What an incinerator makes from anything no conversion takes.
    public string defaultResult;
    public int? defaultCost;
    public List<IncineratorConversionDef> incineratorConversions;
}

public class ConversionDef
{
    public string fromPrefab;
    public string toPrefab;
    // Items made from one input (a smelter above 1 through the SmelterOutputAmount patch).
    public int? amount;
    public float? cookTime;
}

public class IncineratorConversionDef
{
    public string result;
    public int resultAmount;
    public int priority;
    public bool anyOneIngredient;
    public List<IncineratorIngredientDef> ingredients;
}

public class IncineratorIngredientDef
{
    public string prefab;
    public int amount;
}

// A conversion entry as applied to the game, for the patch and the revert.
public class TrackedConversion
{
    public string key;
    public string prefab;
    public ConversionAction action;
    public ConversionType convertType;
    public List<ConversionDef> conversions;
}
