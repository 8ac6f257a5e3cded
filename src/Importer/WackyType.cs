namespace RecipeManager.Importer;

/// <summary>What a WackysDatabase file holds, as WackyFileScanner classifies it. The report lists the kinds in this order.</summary>
internal enum WackyType
{
	Item,
	Recipe,
	Piece,
	StatusEffect,
	Creature,
	Pickable,
	Treebase,
	Projectile,
	Aoe,
	Material,
	Unknown
}
