/*
 * Turns one parsed item file in the WackysDatabase format into a RecipeManager ItemAddition and
 * records how each field was handled. Import parses the file and skips it when it has no name or
 * is built from a model file. It then decides between adding a clone and modifying an existing
 * item, and hands the root node and its child blocks to one small reader per section. Most readers
 * return null when they found nothing, so empty sections are not written. The ShieldStats,
 * Moddifiers and AdrenalineStats nodes are fetched once and shared between readers. After every
 * reader has run, leftover keys are reported with a reason from the Reasons table, and the
 * finished entry is stored in the context under a new key.
 */
using System;
using System.Collections.Generic;
using RecipeManager.Common;
using RecipeManager.Common.DataObjects;
using UnityEngine;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace RecipeManager.Importer;

/// <summary>
/// Holds no state besides the read-only Reasons table and works only on the context, node tree and
/// result it is given. Reasons is built with collection-initializer Add calls, so a key listed
/// twice would throw when the class is first used.
/// </summary>
internal static class ItemImporter
{
    /// <summary>
    /// Shared reason for every attack field that changes how an attack plays rather than its
    /// numbers, so those Reasons entries all read the same.
    /// </summary>
    private const string AttackShape =
        "changing an attack's type or animation can leave the weapon stuck, RecipeManager only changes its numbers";

    // Reasons for ITEM fields the converter knows about but RecipeManager has no equivalent for.
    private static readonly Dictionary<string, string> Reasons = new()
    {
        // ----- Things RecipeManager has no setting for -----------------------------------------
        { "FoodStats.feastStacks", WackyImporter.NoEquivalent },
        { "SE_SET_Equips", WackyImporter.NeedsPatch },
        { "SE_SET_Equip.HideEquipEffectsUntilSetComplete", WackyImporter.NeedsPatch },

        // ----- Visuals: RecipeManager never edits a visual, a Textures override can --------------
        { "material", WackyImporter.Visual },
        { "materials", WackyImporter.Visual },
        { "customVisual", WackyImporter.Visual },
        { "snapshotRotation", WackyImporter.Visual },
        { "snapshotOnMaterialChange", WackyImporter.Visual },
        { "sizeMultiplier", WackyImporter.Visual },
        { "GEffects", WackyImporter.Visual },
        { "GEffectsPLUS", WackyImporter.Visual },
        { "AEffects", WackyImporter.Visual },
        { "AEffectsPLUS", WackyImporter.Visual },

        // ----- Whole-item shape: deleting these can leave the weapon stuck ----------------------
        { "m_itemType", "changing what kind of item it is can break equipping it" },
        { "Attach_Override", "changing what kind of item it is can break equipping it" },
        { "m_animationState", "changing what kind of item it is can break equipping it" },

        // ----- Attack internals: RecipeManager changes an attack's numbers, not its shape --------
        { "Custom_AttackSpeed", WackyImporter.NeedsPatch },
        { "ReloadTimeMultiplier", WackyImporter.NeedsPatch },
        { "Attack_status_effect",
            "a status effect for one attack needs a game patch that RecipeManager does not have, the item's own onHit effect covers both attacks" },
        { "Attack_status_effect_chance",
            "a status effect for one attack needs a game patch that RecipeManager does not have, the item's own onHit effect covers both attacks" },
        { "AttackType", AttackShape },
        { "Attack_Animation", AttackShape },
        { "Attack_Random_Animation", AttackShape },
        { "Chain_Attacks", AttackShape },
        { "Reload_Animation", AttackShape },
        { "Requires_Reload", AttackShape },
        { "Bow_Draw", AttackShape },
        { "Bow_Animation_State", AttackShape },
        { "Looping_Attack", AttackShape },
    };

    /// <summary>
    /// Order matters here. The report slot is created first so every later skip, warning or drop
    /// lands in it. All section readers must run before ImportReport.Collect, which reports
    /// whatever is still left over when it runs.
    /// </summary>
    internal static void Import(WackyImporter ctx, WackyFile file)
    {
        ImportReport.FileResult result = ctx.Report.Add(file);
        // A null root ends the import with no item entry and nothing added to ctx.Items.
        WackyNode root = ctx.Parse(file, result);
        if (root == null) return;

        string name = root.Str("name");
        // A missing name and an empty name both skip the whole file, since the name becomes both
        // the prefab and part of the entry key.
        if (string.IsNullOrEmpty(name)) { result.Skipped = "it has no name"; return; }
        if (root.Has("mockName"))
        {
            // Built from a 3D model file, which RecipeManager cannot load as a mesh.
            result.Skipped = "it is an item built from a 3D model file, which RecipeManager cannot do";
            return;
        }
        // Recorded only after both skip checks have passed.
        root.Converted.Add("name -> prefab: " + name);

        string cloneFrom = root.Str("clonePrefabName");
        // Any non-empty clonePrefabName makes this an Add of a new item; otherwise the entry is a
        // Modify of the item called name.
        bool isClone = !string.IsNullOrEmpty(cloneFrom);

        // For a clone the lookup is of the source prefab, not the new name, so target and shared
        // below describe the item being copied. Example: name MySword with clonePrefabName
        // SwordIron looks up SwordIron.
        GameObject target = WackyImporter.FindItem(isClone ? cloneFrom : name);

        if (isClone)
        {
            root.Converted.Add("clonePrefabName -> action: Add, clonedFrom: " + cloneFrom);
            // The new item is built off the cloned prefab, so a missing source is not fatal.
            if (target == null)
                result.Warnings.Add("no item named " + cloneFrom + " exists in this game to clone");
            // A clone whose own name already exists in the game only gets a warning, and only when
            // WackysDatabase is not loaded; the entry is still written.
            if (!ctx.WackyDBLoaded && WackyImporter.FindItem(name) != null)
                result.Warnings.Add("an item named " + name + " already exists, so RecipeManager will not add another one. "
                    + "Use a new name, or change it as a Modify instead");
        }
        else if (target == null)
            result.Warnings.Add("no item named " + name + " exists in this game, the entry was written anyway");

        // Each reader gives null when its key is absent. The second string pairs the source key
        // with its RecipeManager path, e.g. m_weight with weight.
        var add = new ItemAddition
        {
            action = isClone ? ItemAction.Add : ItemAction.Modify,
            prefab = name,
            clonedFrom = isClone ? cloneFrom : null,
            weight = root.Float("m_weight", "weight"),
            name = root.Str("m_name", "name"),
            description = root.Str("m_description", "description"),
            maxStackSize = root.Int("m_maxStackSize", "maxStackSize"),
            value = root.Int("m_value", "value"),
            teleportable = root.Bool("m_teleportable", "teleportable"),
            equipDuration = root.Float("m_equipDuration", "equipDuration"),
            questItem = root.Bool("m_questItem", "questItem"),
            appendToolTip = ctx.PrefabRef(root, "AppendToolTip", "appendToolTip", result),
        };

        // Only a clone gets this warning; a Modify without m_name gets none.
        if (isClone && add.name == null)
            result.Warnings.Add("it sets no m_name, so RecipeManager names the new item after its prefab");

        // Each of these three blocks feeds two sections: ShieldStats goes to Armor and
        // StatusEffects, Moddifiers to Armor and Stamina, AdrenalineStats to Adrenaline and
        // StatusEffects. Any of them may be null.
        WackyNode shield = root.Child("ShieldStats");
        WackyNode modifiers = root.Child("Moddifiers");
        WackyNode adrenalineStats = root.Child("AdrenalineStats");

        // Quality, Durability and Weapon read from the root node, so they need no null guard; the
        // readers that take a child block check for null themselves.
        add.quality = Quality(root);
        add.durability = Durability(root);
        add.weapon = Weapon(ctx, root, result);
        add.armor = Armor(root.Child("Armor"), shield, modifiers);
        add.staminaModifiers = Stamina(modifiers);
        add.adrenaline = Adrenaline(adrenalineStats);

        // The item's SharedData in this game, null when the item is not found.
        ItemDrop.ItemData.SharedData shared =
            target != null ? target.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;

        // Food takes the root rather than the FoodStats block because ConsumableStatusEffect is
        // read from the top level of the file.
        add.food = Food(ctx, root, result);
        // shared lets StatusEffects see whether the game item already carries a full-adrenaline
        // effect; it is null when target was not found.
        add.statusEffects = StatusEffects(ctx, root, shield, adrenalineStats, shared, result);

        // Unlike most readers, SetBonus and Resistances return a non-null clearing value for a
        // delete.
        add.setBonus = SetBonus(ctx, root, result);
        add.resistances = Resistances(root, result);
        // Queues the customIcon under this prefab name; add itself is not passed and is not
        // changed here.
        ctx.QueueIcon(root, "customIcon", name, result);

        // Whatever is left over is reported, with a reason where one is known.
        ImportReport.Collect(result, root,
            key => WackyImporter.ReasonFor(Reasons, key),
            (key, value) => ctx.SameAsGame(shared, key, value));

        // The key is built from the item prefix and the name, with the current ItemDefinitions
        // keys passed along as well.
        string entry = ctx.NewKey("item", name, ItemUpdater.ItemDefinitions.Keys);
        // Only here does the item join the context; every early return above leaves ctx.Items
        // untouched.
        ctx.Items.Add(entry, add);
        // ClonedItems records the new prefab name, not the source it was copied from.
        if (isClone)
            ctx.ClonedItems.Add(name);
        // Example: a clone stored under key K is listed as "K (Add) in Wacky_Items.yaml".
        result.Targets.Add(string.Format("{0} ({1}) in Wacky_Items.yaml", entry, add.action));
    }

    // ----- one section each ---------------------------------------------------------------------

    private static ItemQuality Quality(WackyNode node)
    {
        // All quality fields are nullable, so an absent key stays unset instead of becoming 0. The
        // source key m_breakReturnIngreientsAmount is matched exactly as spelled.
        var quality = new ItemQuality
        {
            maxLevel = node.Int("m_maxQuality", "quality.maxLevel"),
            weightPerLevel = node.Float("scale_weight_by_quality", "quality.weightPerLevel"),
            upgradeChance = node.Float("m_upgradeChance", "quality.upgradeChance"),
            breakChance = node.Float("m_breakChance", "quality.breakChance"),
            upgradeSteps = node.Int("m_successUpgradeSteps", "quality.upgradeSteps"),
            breakRefund = node.Float("m_breakReturnIngreientsAmount", "quality.breakRefund"),
        };
        // Null when no quality key was present, so the entry carries no quality section rather
        // than an empty one.
        return quality.maxLevel == null && quality.weightPerLevel == null && quality.upgradeChance == null
            && quality.breakChance == null && quality.upgradeSteps == null && quality.breakRefund == null
            ? null
            : quality;
    }

    private static ItemDurability Durability(WackyNode node)
    {
        // Same pattern as Quality with seven optional fields; m_canBeReparied is matched as
        // spelled.
        var durability = new ItemDurability
        {
            enabled = node.Bool("m_useDurability", "durability.enabled"),
            max = node.Float("m_maxDurability", "durability.max"),
            perLevel = node.Float("m_durabilityPerLevel", "durability.perLevel"),
            drainPerUse = node.Float("m_useDurabilityDrain", "durability.drainPerUse"),
            drainPerSecond = node.Float("m_durabilityDrain", "durability.drainPerSecond"),
            repairable = node.Bool("m_canBeReparied", "durability.repairable"),
            destroyWhenBroken = node.Bool("m_destroyBroken", "durability.destroyWhenBroken"),
        };
        // Null only when all seven fields were absent; one explicit false, such as
        // m_useDurability: false, keeps the section.
        return durability.enabled == null && durability.max == null && durability.perLevel == null
            && durability.drainPerUse == null && durability.drainPerSecond == null
            && durability.repairable == null && durability.destroyWhenBroken == null ? null : durability;
    }

    private static WeaponStats Weapon(WackyImporter ctx, WackyNode node, ImportReport.FileResult result)
    {
        // Most weapon fields sit on the root. The two damage blocks and the two attack blocks are
        // child nodes handed to their own readers, which return null when the child is missing.
        var weapon = new WeaponStats
        {
            damage = Damage(node.Child("Damage"), "weapon.damage"),
            damagePerLevel = Damage(node.Child("Damage_Per_Level"), "weapon.damagePerLevel"),
            attackForce = node.Float("m_knockback", "weapon.attackForce"),
            backstabBonus = node.Float("m_backstabbonus", "weapon.backstabBonus"),
            toolTier = node.Int("m_toolTier", "weapon.toolTier"),
            skill = node.Str("m_skillType", "weapon.skill"),
            ammoType = AmmoType(node),
            dodgeable = node.Bool("m_dodgeable", "weapon.dodgeable"),
            blockable = node.Bool("blockable", "weapon.blockable"),
            spawnOnHit = ctx.PrefabRef(node, "spawn_on_hit", "weapon.spawnOnHit", result),
            spawnOnHitTerrain = ctx.PrefabRef(node, "spawn_on_terrain_hit", "weapon.spawnOnHitTerrain", result),
            primaryAttack = Attack(ctx, node.Child("Primary_Attack"), "weapon.primaryAttack", result),
            secondaryAttack = Attack(ctx, node.Child("Secondary_Attack"), "weapon.secondaryAttack", result),
        };
        // All thirteen fields are checked. An ammoType emptied by a delete still counts as
        // present, because only null is treated as absent.
        return weapon.damage == null && weapon.damagePerLevel == null && weapon.attackForce == null
            && weapon.backstabBonus == null && weapon.toolTier == null && weapon.skill == null && weapon.ammoType == null
            && weapon.dodgeable == null && weapon.blockable == null && weapon.spawnOnHit == null
            && weapon.spawnOnHitTerrain == null && weapon.primaryAttack == null && weapon.secondaryAttack == null
            ? null
            : weapon;
    }

    // "delete" is written as an empty string.
    private static string AmmoType(WackyNode node)
    {
        // Read with one argument, since each outcome below writes its own conversion line.
        string value = node.Str("ammoType");
        if (value == null) return null;
        if (WackyImporter.IsDelete(value))
        {
            // A delete becomes an empty string rather than null, because null would mean the key
            // was never set.
            node.Converted.Add("ammoType: delete -> weapon.ammoType: ''");
            return string.Empty;
        }
        node.Converted.Add("ammoType -> weapon.ammoType");
        return value;
    }

    // Every damage type is written, 0 where the block lists none.
    private static DamageValues Damage(WackyNode block, string rmKey)
    {
        // A present block, even an empty one, yields a full set of twelve values.
        if (block == null) return null;
        // Example: a block with only Slash: 30 gives slash 30 and 0 for the other eleven types, so
        // unlisted types are written as 0.
        var damage = new DamageValues
        {
            damage = block.Float("Damage") ?? 0f,
            blunt = block.Float("Blunt") ?? 0f,
            slash = block.Float("Slash") ?? 0f,
            pierce = block.Float("Pierce") ?? 0f,
            chop = block.Float("Chop") ?? 0f,
            pickaxe = block.Float("Pickaxe") ?? 0f,
            fire = block.Float("Fire") ?? 0f,
            frost = block.Float("Frost") ?? 0f,
            lightning = block.Float("Lightning") ?? 0f,
            poison = block.Float("Poison") ?? 0f,
            spirit = block.Float("Spirit") ?? 0f,
            nonPlayer = block.Float("NonPlayer") ?? 0f,
        };
        // The values are read with single-argument Float, so this one line records the conversion
        // for the whole block.
        block.Converted.Add(block.Name + " -> " + rmKey + ", every damage type, 0 where it lists none");
        return damage;
    }

    private static AttackStats Attack(WackyImporter ctx, WackyNode block, string rmKey, ImportReport.FileResult result)
    {
        // A missing attack block leaves that attack out. The prefix k turns weapon.primaryAttack
        // into paths such as weapon.primaryAttack.stamina.
        if (block == null) return null;
        string k = rmKey + ".";
        // Plain attack numbers. Projectile, reload and draw settings go into sub-objects below,
        // each attached only when at least one of its fields is set.
        var attack = new AttackStats
        {
            stamina = block.Float("m_attackStamina", k + "stamina"),
            eitr = block.Float("m_eitrCost", k + "eitr"),
            health = block.Float("AttackHealthCost", k + "health"),
            healthPercentage = block.Float("m_attackHealthPercentage", k + "healthPercentage"),
            adrenaline = block.Float("m_attackAdrenaline", k + "adrenaline"),
            useAdrenaline = block.Float("m_attackUseAdrenaline", k + "useAdrenaline"),
            speedFactor = block.Float("SpeedFactor", k + "speedFactor"),
            damageMultiplier = block.Float("DmgMultiplier", k + "damageMultiplier"),
            forceMultiplier = block.Float("ForceMultiplier", k + "forceMultiplier"),
            staggerMultiplier = block.Float("StaggerMultiplier", k + "staggerMultiplier"),
            lastChainDamageMultiplier = block.Float("Last_Chain_Dmg_Multiplier", k + "lastChainDamageMultiplier"),
            damageMultiplierPerMissingHealth = block.Float("Dmg_Multiplier_Per_Missing_Health", k + "damageMultiplierPerMissingHealth"),
            damageMultiplierByHealthMissing = block.Float("Damage_Multiplier_By_Health_Deficit_Percent", k + "damageMultiplierByHealthMissing"),
            staminaReturnPerMissingHealth = block.Float("Stamina_Return_Per_Missing_HP", k + "staminaReturnPerMissingHealth"),
            range = block.Float("AttackRange", k + "range"),
            height = block.Float("AttackHeight", k + "height"),
            angle = block.Float("Attack_Angle", k + "angle"),
            rayWidth = block.Float("Attack_Ray_Width", k + "rayWidth"),
            multiHit = block.Bool("Multi_Hit", k + "multiHit"),
            lowerDamagePerHit = block.Bool("Lower_Dmg_Per_Hit", k + "lowerDamagePerHit"),
            hitTerrain = block.Bool("Hit_Terrain", k + "hitTerrain"),
            hitFriendly = block.Bool("Hit_Friendly", k + "hitFriendly"),
            hitThroughWalls = block.Bool("Hit_Through_Walls", k + "hitThroughWalls"),
            recoilPushback = block.Float("RecoilMultiplier", k + "recoilPushback"),
            selfDamage = block.Int("SelfDamage", k + "selfDamage"),
            consumeItem = block.Bool("Consume_Item", k + "consumeItem"),
            raiseSkillAmount = block.Float("Raise_Skill_Amount", k + "raiseSkillAmount"),
            startNoise = block.Float("Attack_Start_Noise", k + "startNoise"),
            hitNoise = block.Float("Attack_Hit_Noise", k + "hitNoise"),
            spawnOnTrigger = ctx.PrefabRef(block, "Spawn_On_Trigger", k + "spawnOnTrigger", result),
            spawnOnHit = ctx.PrefabRef(block, "SpawnOnHit", k + "spawnOnHit", result),
            spawnOnHitChance = block.Float("SpawnOnHit_Chance", k + "spawnOnHitChance"),
        };

        // Two spellings of the accuracy key are accepted, and the first wins. When it is present,
        // the second is still marked used with no target so it is not reported as left over; when
        // only the second is present, it supplies the value.
        float? accuracy = block.Float("Projectile_Accuracy", k + "projectile.accuracy");
        if (accuracy == null)
            accuracy = block.Float("Projectile_Accuraccy", k + "projectile.accuracy");
        else
            block.Use("Projectile_Accuraccy", null);

        // accuracy holds whichever spelling supplied a value, or null when neither did.
        var projectile = new ProjectileStats
        {
            prefab = ctx.PrefabRef(block, "Attack_Projectile", k + "projectile.prefab", result),
            velocity = block.Float("Projectile_Vel", k + "projectile.velocity"),
            accuracy = accuracy,
            accuracyMin = block.Float("Projectile_Accuracy_Min", k + "projectile.accuracyMin"),
            skillAccuracy = block.Bool("Skill_Accuracy", k + "projectile.skillAccuracy"),
            count = block.Int("Projectiles", k + "projectile.count"),
            bursts = block.Int("Projectile_Burst", k + "projectile.bursts"),
            burstInterval = block.Float("Burst_Interval", k + "projectile.burstInterval"),
            launchAngle = block.Float("Launch_Angle", k + "projectile.launchAngle"),
        };
        // Attached only when any of its nine fields is set, so an attack without projectile keys
        // keeps a null projectile.
        if (projectile.prefab != null || projectile.velocity != null || projectile.accuracy != null
            || projectile.accuracyMin != null || projectile.skillAccuracy != null || projectile.count != null
            || projectile.bursts != null || projectile.burstInterval != null || projectile.launchAngle != null)
            attack.projectile = projectile;

        var reload = new ReloadStats
        {
            time = block.Float("ReloadTime", k + "reload.time"),
            staminaDrain = block.Float("Reload_Stamina_Drain", k + "reload.staminaDrain"),
            eitrDrain = block.Float("Reload_Eitr_Drain", k + "reload.eitrDrain"),
        };
        // Same rule for reload: any one of its three fields attaches it.
        if (reload.time != null || reload.staminaDrain != null || reload.eitrDrain != null)
            attack.reload = reload;

        var draw = new DrawStats
        {
            durationMin = block.Float("Bow_Duration_Min", k + "draw.durationMin"),
            staminaDrain = block.Float("Bow_Stamina_Drain", k + "draw.staminaDrain"),
        };
        // Draw follows the same rule with its two fields.
        if (draw.durationMin != null || draw.staminaDrain != null) attack.draw = draw;

        // Unlike the section readers, this returns the attack even when every field is null, so an
        // empty Primary_Attack block still yields a non-null AttackStats and keeps the weapon
        // section.
        return attack;
    }

    private static ArmorStats Armor(WackyNode armorBlock, WackyNode shield, WackyNode modifiers)
    {
        // Merges three blocks into one section: Armor for armor values, ShieldStats for blocking,
        // Moddifiers for movement, eitr regen and heat. A null block gives null for all of its
        // fields through the ?. reads.
        var armor = new ArmorStats
        {
            armor = armorBlock?.Float("armor", "armor.armor"),
            armorPerLevel = armorBlock?.Float("armorPerLevel", "armor.armorPerLevel"),
            blockPower = shield?.Float("m_blockPower", "armor.blockPower"),
            blockPowerPerLevel = shield?.Float("m_blockPowerPerLevel", "armor.blockPowerPerLevel"),
            deflectionForce = shield?.Float("m_deflectionForce", "armor.deflectionForce"),
            deflectionForcePerLevel = shield?.Float("m_deflectionForcePerLevel", "armor.deflectionForcePerLevel"),
            timedBlockBonus = shield?.Float("m_timedBlockBonus", "armor.timedBlockBonus"),
            perfectBlockStaminaRegen = shield?.Float("m_perfectBlockStaminaRegen", "armor.perfectBlockStaminaRegen"),
            buildBlockCharges = shield?.Bool("m_buildBlockCharges", "armor.buildBlockCharges"),
            maxBlockCharges = shield?.Int("m_maxBlockCharges", "armor.maxBlockCharges"),
            blockChargeDecayTime = shield?.Float("m_blockChargeDecayTime", "armor.blockChargeDecayTime"),
            movementModifier = modifiers?.Float("m_movementModifier", "armor.movementModifier"),
            eitrRegenModifier = modifiers?.Float("m_EitrRegen", "armor.eitrRegenModifier"),
            heatResistanceModifier = modifiers?.Float("m_heatResistanceModifier", "armor.heatResistanceModifier"),
        };
        // Null only when none of the fourteen fields came from any of the three blocks.
        return armor.armor == null && armor.armorPerLevel == null && armor.blockPower == null
            && armor.blockPowerPerLevel == null && armor.deflectionForce == null && armor.deflectionForcePerLevel == null
            && armor.timedBlockBonus == null && armor.perfectBlockStaminaRegen == null && armor.buildBlockCharges == null
            && armor.maxBlockCharges == null && armor.blockChargeDecayTime == null && armor.movementModifier == null
            && armor.eitrRegenModifier == null && armor.heatResistanceModifier == null ? null : armor;
    }

    private static StaminaModifiers Stamina(WackyNode modifiers)
    {
        // Moddifiers is also read by Armor, but for different keys, so the two readers never take
        // the same field.
        if (modifiers == null) return null;
        var stamina = new StaminaModifiers
        {
            homeItems = modifiers.Float("m_homeItemsStaminaModifier", "staminaModifiers.homeItems"),
            jump = modifiers.Float("m_jumpStaminaModifier", "staminaModifiers.jump"),
            attack = modifiers.Float("m_attackStaminaModifier", "staminaModifiers.attack"),
            block = modifiers.Float("m_blockStaminaModifier", "staminaModifiers.block"),
            dodge = modifiers.Float("m_dodgeStaminaModifier", "staminaModifiers.dodge"),
            swim = modifiers.Float("m_swimStaminaModifier", "staminaModifiers.swim"),
            sneak = modifiers.Float("m_sneakStaminaModifier", "staminaModifiers.sneak"),
            run = modifiers.Float("m_runStaminaModifier", "staminaModifiers.run"),
        };
        // Null when none of the eight stamina keys was present.
        return stamina.homeItems == null && stamina.jump == null && stamina.attack == null && stamina.block == null
            && stamina.dodge == null && stamina.swim == null && stamina.sneak == null && stamina.run == null
            ? null : stamina;
    }

    private static AdrenalineStats Adrenaline(WackyNode block)
    {
        if (block == null) return null;
        // Only the three numeric keys are read here; fullAdrenalineSE in the same block is handled
        // by StatusEffects.
        var adrenaline = new AdrenalineStats
        {
            max = block.Float("maxAdrenaline", "adrenaline.max"),
            block = block.Float("blockAdrenaline", "adrenaline.block"),
            perfectBlock = block.Float("perfectBlockAdrenaline", "adrenaline.perfectBlock"),
        };
        return adrenaline.max == null && adrenaline.block == null && adrenaline.perfectBlock == null
            ? null : adrenaline;
    }

    private static FoodStats Food(WackyImporter ctx, WackyNode node, ImportReport.FileResult result)
    {
        // FoodStats may be missing, and then the ?. reads give null. The section can still exist
        // through ConsumableStatusEffect, which is read from the root. FoodStats.feastStacks is
        // not read here and is reported through Reasons.
        WackyNode stats = node.Child("FoodStats");
        var food = new FoodStats
        {
            health = stats?.Float("m_foodHealth", "food.health"),
            stamina = stats?.Float("m_foodStamina", "food.stamina"),
            regen = stats?.Float("m_foodRegen", "food.regen"),
            duration = stats?.Float("m_foodBurnTime", "food.duration"),
            eitr = stats?.Float("m_FoodEitr", "food.eitr"),
            eatAnimTime = stats?.Float("eatAnimationTime", "food.eatAnimTime"),
            isDrink = stats?.Bool("isDrink", "food.isDrink"),
            consumeStatusEffect = ctx.Effect(node, "ConsumableStatusEffect", "food.consumeStatusEffect", result),
        };
        // Null only when neither a FoodStats field nor the consumable effect was found.
        return food.health == null && food.stamina == null && food.regen == null && food.duration == null
            && food.eitr == null && food.eatAnimTime == null && food.isDrink == null
            && food.consumeStatusEffect == null ? null : food;
    }

    private static ItemStatusEffects StatusEffects(WackyImporter ctx, WackyNode node, WackyNode shield,
        WackyNode adrenaline, ItemDrop.ItemData.SharedData shared, ImportReport.FileResult result)
    {
        // Status effects come from four places: SE_Equip, the root's attack effect keys,
        // ShieldStats and AdrenalineStats. The equipped and perfectBlock effects stay null when
        // their block is missing.
        WackyNode equip = node.Child("SE_Equip");
        var itemStatusEffects = new ItemStatusEffects
        {
            equipped = equip != null ? ctx.Effect(equip, "EffectName", "statusEffects.equipped", result) : null,
            onHit = ctx.Effect(node, "Attack_status_effect", "statusEffects.onHit", result),
            onHitChance = node.Float("Attack_status_effect_chance", "statusEffects.onHitChance"),
            perfectBlock = shield != null ? ctx.Effect(shield, "m_perfectBlockStatusEffect", "statusEffects.perfectBlock", result) : null,
        };
        // Three cases. When the item was not found in the game (shared is null), the effect is
        // converted. When the item was found without an existing effect, the key is dropped with a
        // reason. When it was found with one, the effect is converted.
        if (adrenaline != null && adrenaline.Has("fullAdrenalineSE"))
        {
            // The full-adrenaline effect is only replaced on an item that already has one.
            if (shared != null && shared.m_fullAdrenalineSE == null)
                adrenaline.Drop("fullAdrenalineSE",
                    "WackysDatabase only replaces this effect on an item that already has one, "
                    + "and this item has none");
            else
                itemStatusEffects.fullAdrenaline = ctx.Effect(adrenaline, "fullAdrenalineSE", "statusEffects.fullAdrenaline", result);
        }
        // fullAdrenaline counts toward presence only when it was converted, not when it was
        // dropped.
        return itemStatusEffects.equipped == null && itemStatusEffects.onHit == null
            && itemStatusEffects.onHitChance == null && itemStatusEffects.perfectBlock == null
            && itemStatusEffects.fullAdrenaline == null ? null : itemStatusEffects;
    }

    private static SetBonus SetBonus(WackyImporter ctx, WackyNode node, ImportReport.FileResult result)
    {
        WackyNode se = node.Child("SE_SET_Equip");
        // No SE_SET_Equip block means no setBonus section.
        if (se == null) return null;
        // A deleted EffectName clears the set bonus: "none" with the effect "None".
        if (WackyImporter.IsDelete(se.Str("EffectName")))
        {
            // SetName and Size are marked used without a target, so they are not reported as left
            // over once the whole set is being cleared.
            se.Use("SetName");
            se.Use("Size");
            se.Converted.Add(se.Where("EffectName") + ": delete -> setBonus cleared");
            // A non-null clearing value, so the delete is written out instead of being treated
            // like a missing block; size stays null.
            return new SetBonus { name = "none", statusEffect = "None" };
        }
        var set = new SetBonus
        {
            name = se.Str("SetName", "setBonus.name"),
            size = se.Int("Size", "setBonus.size"),
            statusEffect = ctx.Effect(se, "EffectName", "setBonus.statusEffect", result),
        };
        // Otherwise all three fields are optional, and the section is null when every one is
        // missing.
        return set.name == null && set.size == null && set.statusEffect == null ? null : set;
    }

    private static List<DamageResistance> Resistances(WackyNode node, ImportReport.FileResult result)
    {
        // Three outcomes: a missing key gives null and writes nothing, an empty list (or one whose
        // every entry is left out) also gives null, and a delete gives an empty list that removes
        // every resistance.
        var values = node.StrList("damageModifiers");
        if (values == null) return null;
        if (values.Count == 0)
        {
            node.Converted.Add("damageModifiers: [], nothing to do, the item keeps its resistances");
            return null;
        }
        // Only the first entry is checked for a delete; a delete written after other entries goes
        // through the loop like any other entry.
        if (WackyImporter.IsDelete(values[0]))
        {
            // Not null here: null means nothing is written at all.
            node.Converted.Add("damageModifiers: delete -> resistances: [] (none)");
            return new List<DamageResistance>();
        }

        var resistances = new List<DamageResistance>();
        // Each failing entry is left out with its own message. The index in that message is its
        // position in the original list, with blank entries counted.
        for (int i = 0; i < values.Count; i++)
        {
            string entry = values[i];
            // Blank entries are skipped without any warning.
            if (string.IsNullOrWhiteSpace(entry)) continue;
            // Splits on every colon: "Fire:Resistant" gives Fire and Resistant. Text after a
            // second colon is ignored, and an entry with no colon gives one part.
            string[] part = entry.Split(':');
            string where = string.Format("damageModifiers[{0}]", i);
            if (part.Length < 2)
            {
                result.Warnings.Add(where + ": '" + entry + "' is not Type:Modifier, it was left out");
                continue;
            }
            // Trimmed, so "Fire : Weak" still parses.
            string type = part[0].Trim();

            // Water is WackysDatabase's own damage type.
            if (string.Equals(type, "Water", StringComparison.OrdinalIgnoreCase))
            {
                result.Dropped.Add(where + " (" + entry + ") - the Water damage type is WackysDatabase's own "
                    + "and needs a game patch that RecipeManager does not have");
                continue;
            }
            // Both names are matched case-insensitively against the game's enums, so "fire:weak"
            // is accepted.
            if (!Enum.TryParse(type, true, out HitData.DamageType damageType)
                || !Enum.TryParse(part[1].Trim(), true, out HitData.DamageModifier modifier))
            {
                result.Warnings.Add(where + ": '" + entry + "' is not a damage type and modifier the game has, it was left out");
                continue;
            }
            // A valid damage type is still left out when ItemAttributes.ResistableTypes does not
            // list it.
            if (!ItemAttributes.ResistableTypes.Contains(damageType))
            {
                result.Warnings.Add(string.Format("{0}: the game has no resistance to {1} damage, it was left out", where, damageType));
                continue;
            }
            // Duplicates are not merged: "Fire:Weak" followed by "Fire:Resistant" puts both in the
            // list, in that order.
            resistances.Add(new DamageResistance { type = damageType, modifier = modifier });
        }
        // When every entry was left out, the item keeps its resistances, as for an empty list.
        if (resistances.Count == 0) return null;
        // Recorded only when at least one entry was kept.
        node.Converted.Add("damageModifiers -> resistances");
        return resistances;
    }
}
