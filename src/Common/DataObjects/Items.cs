using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace RecipeManager.Common.DataObjects;

/// <summary>What an *Items.yaml file holds: its entries by name.</summary>
public class ItemAdditionCollection
{
    public Dictionary<string, ItemAddition> ItemAdditions = new Dictionary<string, ItemAddition>();
}

public enum ItemAction
{
    Add,
    Modify,
    Remove
}

public class ItemAddition
{
    public ItemAction action;
    public string prefab;
    public string clonedFrom;
    public string name;
    public string description;
    public float? weight;
    public int? maxStackSize;
    public int? value;
    public bool? teleportable;
    public float? equipDuration;
    public bool? questItem;
    // An item prefab whose tooltip is appended to this item's.
    public string appendToolTip;
    public ItemQuality quality;
    public ItemDurability durability;
    public FoodStats food;
    public WeaponStats weapon;
    public ArmorStats armor;
    public StaminaModifiers staminaModifiers;
    public AdrenalineStats adrenaline;
    public List<DamageResistance> resistances;
    public ItemStatusEffects statusEffects;
    public SetBonus setBonus;
    public ItemRecipe recipe;
}

// The recipe an added item is crafted with.
public class ItemRecipe
{
    public short? craftAmount;
    public string craftedAt;
    public string repairAt;
    public short? minStationLevel;
    public short? maxStationLevel;
    public bool? anyOneResource;
    public List<Ingrediant> ingredients;
}

public class ItemQuality
{
    public int? maxLevel;
    public float? weightPerLevel;
    public float? upgradeChance;
    public float? breakChance;
    public int? upgradeSteps;
    public float? breakRefund;
}

public class ItemDurability
{
    public bool? enabled;
    public float? max;
    public float? perLevel;
    public float? drainPerUse;
    public float? drainPerSecond;
    public bool? repairable;
    public bool? destroyWhenBroken;
}

public class FoodStats
{
    public float? health;
    public float? stamina;
    public float? eitr;
    public float? duration;
    public float? regen;
    public float? eatAnimTime;
    public bool? isDrink;
    public string consumeStatusEffect;
}

public class WeaponStats
{
    public DamageValues damage;
    public DamageValues damagePerLevel;
    public float? attackForce;
    public float? backstabBonus;
    public int? toolTier;
    public string skill;
    public string ammoType;
    public bool? dodgeable;
    public bool? blockable;
    public int? hitVariant;
    public string spawnOnHit;
    public string spawnOnHitTerrain;
    public AttackStats primaryAttack;
    public AttackStats secondaryAttack;
}

public class DamageValues
{
    public float? damage;
    public float? blunt;
    public float? slash;
    public float? pierce;
    public float? chop;
    public float? pickaxe;
    public float? fire;
    public float? frost;
    public float? lightning;
    public float? poison;
    public float? spirit;
    public float? nonPlayer;
}

public class AttackStats
{
    public float? stamina;
    public float? eitr;
    public float? health;
    public float? healthPercentage;
    public float? adrenaline;
    public float? useAdrenaline;
    public float? speedFactor;
    public float? rotationSpeedFactor;
    public float? damageMultiplier;
    public float? forceMultiplier;
    public float? staggerMultiplier;
    public float? lastChainDamageMultiplier;
    public float? damageMultiplierPerMissingHealth;
    public float? damageMultiplierByHealthMissing;
    public float? staminaReturnPerMissingHealth;
    public float? range;
    public float? height;
    public float? angle;
    public float? rayWidth;
    public bool? multiHit;
    public bool? lowerDamagePerHit;
    public bool? hitTerrain;
    public bool? hitFriendly;
    public bool? hitThroughWalls;
    public float? recoilPushback;
    public int? selfDamage;
    public bool? consumeItem;
    public float? raiseSkillAmount;
    public float? startNoise;
    public float? hitNoise;
    public string spawnOnTrigger;
    public string spawnOnHit;
    public float? spawnOnHitChance;
    public ProjectileStats projectile;
    public ReloadStats reload;
    public DrawStats draw;
}

public class ProjectileStats
{
    public string prefab;
    public float? velocity;
    public float? velocityMin;
    public float? accuracy;
    public float? accuracyMin;
    public bool? skillAccuracy;
    public int? count;
    public int? bursts;
    public float? burstInterval;
    public float? launchAngle;
}

public class ReloadStats
{
    public float? time;
    public float? staminaDrain;
    public float? eitrDrain;
}

public class DrawStats
{
    public float? durationMin;
    public float? staminaDrain;
    public float? eitrDrain;
}

public class ArmorStats
{
    public float? armor;
    public float? armorPerLevel;
    public float? blockPower;
    public float? blockPowerPerLevel;
    public float? deflectionForce;
    public float? deflectionForcePerLevel;
    public float? timedBlockBonus;
    public float? perfectBlockStaminaRegen;
    public bool? buildBlockCharges;
    public int? maxBlockCharges;
    public float? blockChargeDecayTime;
    public float? movementModifier;
    public float? eitrRegenModifier;
    public float? heatResistanceModifier;
}

public class StaminaModifiers
{
    public float? homeItems;
    public float? jump;
    public float? attack;
    public float? block;
    public float? dodge;
    public float? swim;
    public float? sneak;
    public float? run;
}

public class AdrenalineStats
{
    public float? max;
    public float? block;
    public float? perfectBlock;
}

public class DamageResistance
{
    public HitData.DamageType type;
    public HitData.DamageModifier modifier;
}

// Status effect names; "none" clears a slot.
public class ItemStatusEffects
{
    public string equipped;
    public string onHit;
    public float? onHitChance;
    public string perfectBlock;
    public string fullAdrenaline;
}

public class SetBonus
{
    public string name;
    public int? size;
    public string statusEffect;
}

// An item this plug-in added or modified, kept so a reload can reapply it.
public class TrackedItem
{
    public ItemAction action;
    public string prefab;
    public string clonedFrom;
    public ItemAddition definition;
    public GameObject itemPrefab;
    public CustomItem customItem;
}
