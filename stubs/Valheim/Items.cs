// Stand-in for the game's ItemDrop with its item data, Attack, HitData and Skills (Valheim can't be had here).
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// This stub ItemDrop only holds its item data and has no behaviour of its own, unlike the game's,
/// which also handles the item as an object lying in the world, such as picking it up and merging
/// nearby stacks.
/// </summary>
public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket }

        public int m_stack = 1, m_quality = 1;
        public float m_durability = 100f;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        public ItemData Clone() => (ItemData)MemberwiseClone();
        public Vector3 GetScale(float quality) => Vector3.one * (1f + (quality - 1f) * m_shared.m_scaleByQuality);

        [Serializable]
        public class SharedData
        {
            public string m_name = "", m_description = "", m_ammoType = "", m_setName = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1, m_maxQuality = 1, m_value, m_successUpgradeSteps = 1, m_toolTier, m_setSize, m_maxBlockCharges;
            public float m_weight = 1f, m_scaleByQuality, m_scaleWeightByQuality, m_equipDuration = 1f, m_upgradeChance = 1f, m_breakChance, m_breakReturnIngreientsAmount;
            public bool m_teleportable = true, m_questItem, m_useDurability, m_canBeReparied = true, m_destroyBroken = true, m_isDrink, m_dodgeable, m_blockable, m_buildBlockCharges;
            public float m_maxDurability = 100f, m_durabilityPerLevel = 50f, m_useDurabilityDrain = 1f, m_durabilityDrain;
            public float m_food, m_foodStamina, m_foodEitr, m_foodBurnTime, m_foodRegen, m_foodEatAnimTime = 1f;
            public float m_armor, m_armorPerLevel = 1f, m_blockPower, m_blockPowerPerLevel, m_deflectionForce, m_deflectionForcePerLevel, m_timedBlockBonus = 1.5f, m_perfectBlockStaminaRegen, m_blockChargeDecayTime;
            public float m_movementModifier, m_eitrRegenModifier, m_heatResistanceModifier, m_homeItemsStaminaModifier, m_jumpStaminaModifier, m_attackStaminaModifier, m_blockStaminaModifier, m_dodgeStaminaModifier, m_swimStaminaModifier, m_sneakStaminaModifier, m_runStaminaModifier;
            public float m_maxAdrenaline, m_blockAdrenaline, m_perfectBlockAdrenaline, m_attackForce = 30f, m_backstabBonus = 4f, m_attackStatusEffectChance = 1f;
            public short m_hitVariant = -1;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public HitData.DamageTypes m_damages, m_damagesPerLevel;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public GameObject m_spawnOnHit, m_spawnOnHitTerrain;
            public Attack m_attack = new Attack(), m_secondaryAttack = new Attack();
            public PieceTable m_buildPieces;
            public ItemDrop m_appendToolTip;
            public StatusEffect m_consumeStatusEffect, m_equipStatusEffect, m_attackStatusEffect, m_perfectBlockStatusEffect, m_fullAdrenalineSE, m_setStatusEffect;
        }
    }
}

public interface IProjectile { }

public class Projectile : MonoBehaviour, IProjectile { }

[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public int m_attackChainLevels, m_selfDamage, m_projectiles = 1, m_projectileBursts = 1;
    public bool m_consumeItem, m_hitTerrain = true, m_hitFriendly, m_multiHit = true, m_lowerDamagePerHit = true, m_hitThroughWalls, m_skillAccuracy, m_requiresReload, m_bowDraw;
    public float m_attackStamina = 20f, m_attackEitr, m_attackHealth, m_attackHealthPercentage, m_attackAdrenaline, m_attackUseAdrenaline, m_speedFactor = 0.2f, m_speedFactorRotation = 0.2f;
    public float m_damageMultiplier = 1f, m_forceMultiplier = 1f, m_staggerMultiplier = 1f, m_lastChainDamageMultiplier = 2f, m_damageMultiplierPerMissingHP, m_damageMultiplierByTotalHealthMissing, m_staminaReturnPerMissingHP;
    public float m_attackRange = 1.5f, m_attackHeight = 0.6f, m_attackAngle = 90f, m_attackRayWidth, m_recoilPushback, m_raiseSkillAmount = 1f, m_attackStartNoise = 10f, m_attackHitNoise = 30f, m_spawnOnHitChance;
    public float m_projectileVel = 10f, m_projectileVelMin = 2f, m_projectileAccuracy = 10f, m_projectileAccuracyMin = 20f, m_burstInterval, m_launchAngle;
    public float m_reloadTime = 2f, m_reloadStaminaDrain, m_reloadEitrDrain, m_drawDurationMin, m_drawStaminaDrain, m_drawEitrDrain;
    public GameObject m_spawnOnTrigger, m_spawnOnHit, m_attackProjectile;
}

public class HitData
{
    public enum DamageType { Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512, Damage = 1024, NonPlayer = 2048 }
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit, m_nonPlayer;

        public bool HaveDamage() => m_damage > 0f || m_blunt > 0f || m_slash > 0f || m_pierce > 0f || m_chop > 0f || m_pickaxe > 0f ||
            m_fire > 0f || m_frost > 0f || m_lightning > 0f || m_poison > 0f || m_spirit > 0f || m_nonPlayer > 0f;
    }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit, m_nonPlayer;

        public DamageModifier GetModifier(DamageType type) => type switch
        {
            DamageType.Blunt => m_blunt, DamageType.Slash => m_slash, DamageType.Pierce => m_pierce, DamageType.Chop => m_chop,
            DamageType.Pickaxe => m_pickaxe, DamageType.Fire => m_fire, DamageType.Frost => m_frost, DamageType.Lightning => m_lightning,
            DamageType.Poison => m_poison, DamageType.Spirit => m_spirit, DamageType.NonPlayer => m_nonPlayer, _ => DamageModifier.Normal
        };
    }
}

public class Skills
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, WoodCutting, Crossbows, Jump = 100, Sneak, Run, Swim, Fishing, Cooking, Farming, Crafting, Dodge, Ride = 110, All = 999 }

    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill;
    }
}
