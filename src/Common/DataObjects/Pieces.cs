using System.Collections.Generic;

namespace RecipeManager.Common.DataObjects;

/// <summary>What a *Pieces.yaml file holds: its entries by name.</summary>
public class PieceModificationCollection
{
    public Dictionary<string, PieceModification> PieceModifications = new Dictionary<string, PieceModification>();
}

public enum PieceAction
{
    Add,
    Modify,
    Disable
}

// The item stand a piece made with fromItem wraps.
public enum ItemMount
{
    Wall,
    Floor
}

/// <summary>
/// Every member is a property and every setting is nullable: PieceImporter.OnlySwitchesOff
/// reflects over the properties to see whether an entry sets anything.
/// </summary>
public class PieceModification
{
    public PieceAction action { get; set; }
    public string prefab { get; set; }
    public string clonedFrom { get; set; }
    public string fromItem { get; set; }
    public ItemMount? mount { get; set; }
    // The tool that builds the piece, such as Hammer.
    public string pieceTable { get; set; }
    public string PieceName { get; set; }
    public string PieceDescription { get; set; }
    // A game build tab, or a tab of its own.
    public string PieceCategory { get; set; }
    public Piece.UsageTagFlags? usage { get; set; }
    public bool? EnablePiece { get; set; }
    public string RequiredToPlaceCraftingStation { get; set; }
    public int? minStationLevel { get; set; }
    public List<SimpleRequirement> requirements { get; set; }
    public int? ComfortAmount { get; set; }
    public Piece.ComfortGroup? ComfortGroup { get; set; }
    public bool? GroundPlacement { get; set; }
    public bool? groundOnly { get; set; }
    public bool? AllowedInDungeon { get; set; }
    public bool? CanBeDeconstructed { get; set; }
    public float? SpaceRequired { get; set; }
    public bool? IsUpgradeForStation { get; set; }
    public bool? waterPiece { get; set; }
    public bool? noInWater { get; set; }
    public bool? notOnFloor { get; set; }
    public bool? notOnWood { get; set; }
    public bool? onlyInTeleportArea { get; set; }
    public bool? allowedInDeepSnow { get; set; }
    public bool? requireDeepSnow { get; set; }
    public bool? canRockJade { get; set; }
    public List<string> blockingPieces { get; set; }
    public WearNTearSettings wearNTear { get; set; }
    public CraftingStationSettings station { get; set; }
    public StationExtensionSettings stationExtension { get; set; }
    public ContainerSettings container { get; set; }
    public FireplaceSettings fireplace { get; set; }
    public SnapPointSettings snapPoints { get; set; }
}

public class SimpleRequirement
{
    public string Prefab { get; set; }
    public int amount { get; set; }
    // The game gives a removed piece's requirements back unless told otherwise.
    public bool recover { get; set; } = true;
}

public class WearNTearSettings
{
    public float? health;
    public WearNTear.MaterialType? materialType;
    public bool? noRoofWear;
    public bool? noSupportWear;
    public bool? supports;
    public bool? triggerPrivateArea;
    public bool? burnable;
    public int? minToolTier;
    public bool? ashDamageImmune;
    public bool? ashDamageResist;
    public bool? snowDamageImmune;
    public List<DamageResistance> resistances;
}

public class CraftingStationSettings
{
    public string name;
    public float? discoveryRange;
    public float? buildRange;
    public float? extraRangePerLevel;
    public float? useDistance;
    public bool? craftRequiresRoof;
    public bool? craftRequiresFire;
    public bool? showBasicRecipes;
    public bool? canRepair;
}

public class StationExtensionSettings
{
    // The crafting station the extension upgrades.
    public string station;
    public float? maxStationDistance;
    public bool? continuousConnection;
    public bool? stack;
}

public class ContainerSettings
{
    public int? width;
    public int? height;
    public bool? checkWard;
    public bool? autoDestroyIfEmpty;
}

public class FireplaceSettings
{
    public float? startFuel;
    public float? maxFuel;
    public float? secPerFuel;
    public bool? infiniteFuel;
    public string fuelItem;
    public bool? canTurnOff;
    public bool? canRefill;
    public float? igniteInterval;
    public float? igniteChance;
    public int? igniteSpread;
}

public class SnapPointSettings
{
    // Points worked out from the model's bounding box, before the listed ones.
    public SnapPointShape? generate;
    public List<SnapPoint> points;
}

public enum SnapPointShape
{
    Ends,
    Faces,
    Corners
}

public class SnapPoint
{
    public string name;
    // "x, y, z" in metres from the piece's origin.
    public string position;
}

// What an applied entry resolved from names, for PieceComponents to set.
public class TrackedPiece
{
    public CraftingStation extensionStation;
    public ItemDrop fireplaceFuel;
}
