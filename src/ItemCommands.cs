/*
 * Provides console commands for RecipeManager items: reloading item definitions from disk,
 * converting a WackysDatabase folder into RecipeManager files, dumping a prefab's textures to PNG
 * files, and writing the object DB's items to a YAML reference file. Most commands check their
 * preconditions first (a loaded world, an argument, a prefab that exists), then do the work and
 * report through ItemCommandUtils.Respond. The import and texture dump catch any exception, report
 * its message and log the full error. The print command builds an ItemAdditionCollection keyed by
 * prefab name, filling each entry through DescribeItem and its helpers, which leave a section null
 * when the item does not use it. Two commands offer the object DB's item names as completion
 * options.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using RecipeManager.Common;
using RecipeManager.Common.DataObjects;
using RecipeManager.Importer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Logger = RecipeManager.Common.Logger;

namespace RecipeManager
{
    /// <summary>
    /// Shared output helper: writes a message to the log and, when it is open, to the in-game console.
    /// </summary>
    internal static class ItemCommandUtils
    {
        /// <summary>
        /// Every command reports through here, so each result lands in the log even when no console
        /// exists to show it.
        /// </summary>
        internal static void Respond(string message)
        {
            Logger.LogInfo(message);
            // Console.instance is null until the console exists, and calling Print on it would
            // throw, so printing is skipped and the log line above is the only record.
            if (Console.instance != null)
            {
                Console.instance.Print(message);
            }
        }
    }

    /// <summary>
    /// Re-applies the item definitions from disk without a restart.
    /// </summary>
    internal class ItemReloadCommand : ConsoleCommand
    {
        public override string Name => "RM_Items_Reload";
        public override string Help => "Reloads item additions and modifications. Stats, names, icons and textures are re-applied; new or removed items need a restart.";

        /// <summary>
        /// Flags the command as a cheat, as each of the four commands in this file does.
        /// </summary>
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            // The reload runs before the counts are read, so the message reports the definitions
            // that were just loaded and not the ones loaded before.
            ValConfig.Items.ReloadFromDisk();
            ItemCommandUtils.Respond($"Reloaded {ItemUpdater.ItemDefinitions.Count} item entry(s), {ItemUpdater.ModifiedItems.Count} of which modify an existing item.");
        }
    }

    /// <summary>
    /// Converts a WackysDatabase config folder into ordinary RecipeManager files. Nothing is loaded:
    /// the converted files are written for you to look at before they are put in the config folder.
    /// </summary>
    internal class WackyImportCommand : ConsoleCommand
    {
        public override string Name => "RM_Import_WackyDB";
        public override string Help => "Converts WackysDatabase files into RecipeManager files, written to BepInEx/config/RecipeManager/WackyImport with a report. " +
            "Usage: RM_Import_WackyDB [folder], the folder defaults to BepInEx/config/wackysDatabase";

        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            // Both game singletons are required because the importer checks stations and items
            // against the running game; at the main menu neither is set, so the command stops
            // here.
            if (ObjectDB.instance == null || ZNetScene.instance == null)
            {
                ItemCommandUtils.Respond("Load into a world first, the import checks stations and items against the game.");
                return;
            }

            // All arguments are joined with spaces, so a folder name that the console split at its
            // spaces is rebuilt: args "My" and "Folder" give "My Folder". Trim then removes quotes
            // at either end. With no arguments the BepInEx config folder's wackysDatabase
            // subfolder is used.
            string source = args != null && args.Length > 0
                ? string.Join(" ", args).Trim('"')
                : Path.Combine(Paths.ConfigPath, "wackysDatabase");

            // A relative path is resolved against the BepInEx config folder, so "wackysDatabase"
            // and the default name the same folder.
            if (!Path.IsPathRooted(source))
            {
                source = Path.Combine(Paths.ConfigPath, source);
            }

            // Stops before the importer is built when the folder is absent, and shows an example
            // of the usage.
            if (!Directory.Exists(source))
            {
                ItemCommandUtils.Respond($"There is no folder {source}. Give the folder WackysDatabase's files are in, for example RM_Import_WackyDB wackysDatabase");
                return;
            }

            try
            {
                // Report, the collections, Output and WackyDBLoaded are read only after Run, which
                // fills them.
                WackyImporter importer = new WackyImporter(source);
                importer.Run();

                int files = importer.Report.Files.Count;
                // A file counts as converted only when it produced at least one target; with ten
                // files of which seven produced something, the message reads "Converted 7 of 10".
                int converted = importer.Report.Files.Count(file => file.Targets.Count > 0);

                ItemCommandUtils.Respond($"Converted {converted} of {files} WackysDatabase file(s): " +
                    $"{importer.Recipes.Count} recipe(s), {importer.Items.Count} item(s), {importer.Pieces.Count} piece(s), " +
                    $"{importer.Conversions.Count} conversion(s) and {importer.StatusEffects.Count} status effect(s).");
                ItemCommandUtils.Respond($"Written to {importer.Output}, nothing there is loaded until you move it. Read ImportReport.txt there first.");

                // When WackysDatabase is loaded, the importer cannot tell which values the game
                // already had, so the user is asked to run again with it disabled for a more
                // accurate report.
                if (importer.WackyDBLoaded)
                {
                    ItemCommandUtils.Respond("WackysDatabase is running, so the report could not tell which of its values the game already had. Run the import with it disabled for a more accurate report.");
                }
            }
            catch (Exception ex)
            {
                // The console shows only the exception message, while the log gets the full
                // exception with its stack trace and the source folder.
                ItemCommandUtils.Respond($"The import failed: {ex.Message}");
                Logger.LogError($"WackysDatabase import from {source} failed. Error: {ex}");
            }
        }
    }

    /// <summary>
    /// Dumps a prefab's icons and material textures to PNG files.
    /// </summary>
    internal class TextureDumpCommand : ConsoleCommand
    {
        public override string Name => "RM_Textures_Dump";
        public override string Help => "Dumps a prefab's icons and material textures to disk as PNGs. Usage: RM_Textures_Dump <prefabName>";

        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            // A null or empty argument array, or an empty first argument, only prints the usage;
            // arguments after the first are ignored.
            if (args == null || args.Length < 1 || string.IsNullOrEmpty(args[0]))
            {
                ItemCommandUtils.Respond($"Usage: {Name} <prefabName>");
                return;
            }

            string prefabName = args[0];
            // The lookup goes through Jotunn's PrefabManager, and the not-found message tells the
            // user that the name must match its case exactly.
            GameObject prefab = PrefabManager.Instance.GetPrefab(prefabName);

            if (prefab == null)
            {
                ItemCommandUtils.Respond($"No prefab named '{prefabName}' could be found. Prefab names are case sensitive.");
                return;
            }

            try
            {
                // DumpPrefab returns how many textures it saved and passes the folder out, and
                // both messages below use that folder.
                int saved = TextureTools.DumpPrefab(prefab, out string folder);

                if (saved == 0)
                {
                    // When nothing was saved the user is pointed at the _dump_info.txt file in the
                    // dump folder, which is written even in that case.
                    ItemCommandUtils.Respond($"Found no textures to dump for '{prefabName}'. See {folder}\\_dump_info.txt");
                }
                else
                {
                    ItemCommandUtils.Respond($"Dumped {saved} texture(s) for '{prefabName}' to {folder}");
                }
            }
            catch (Exception ex)
            {
                ItemCommandUtils.Respond($"Dumping textures for '{prefabName}' failed: {ex.Message}");
                Logger.LogError($"Texture dump for '{prefabName}' failed. Error: {ex}");
            }
        }

        /// <summary>
        /// Supplies completion options from the object DB's item names; at the main menu
        /// ObjectDB.instance is null and the list is empty.
        /// </summary>
        public override List<string> CommandOptionList()
        {
            List<string> options = new List<string>();

            if (ObjectDB.instance?.m_items == null)
            {
                return options;
            }

            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                // Null entries in m_items are skipped, so a null name is never offered.
                if (item != null)
                {
                    options.Add(item.name);
                }
            }

            return options;
        }
    }

    /// <summary>
    /// Dumps items to a reference file in the shape Items.yaml takes, with their real values.
    /// </summary>
    internal class ItemPrintCommand : ConsoleCommand
    {
        public override string Name => "RM_Items_PrintAll";
        public override string Help => "Prints items in the Object DB to a reference file, with their real stats. Usage: RM_Items_PrintAll [nameFilter]";

        public override bool IsCheat => true;

        /// <summary>
        /// The dump is written under this name into the secondary config directory, and each run
        /// replaces the file.
        /// </summary>
        internal const string DumpFileName = "ObjectDBItems.yaml";

        public override void Run(string[] args)
        {
            // The command can be run from the main menu, but there is nothing to read yet.
            if (ObjectDB.instance == null)
            {
                ItemCommandUtils.Respond("The object DB is not available yet, load into a world first.");
                return;
            }

            // Only the first argument is used as a filter, and null means every item; at the check
            // below it matches as a case-insensitive substring, so "sword" matches "SwordIron".
            string filter = args != null && args.Length > 0 ? args[0] : null;

            if (ValConfig.EnableDebugMode.Value)
            {
                Logger.LogInfo("Starting to dump items");
            }

            string outputPath = Path.Combine(ValConfig.GetSecondaryConfigDirectoryPath(), DumpFileName);
            ItemAdditionCollection dump = new ItemAdditionCollection();

            // The loop runs over a copy of m_items, so a change to the list during the loop does
            // not affect it.
            foreach (GameObject item in ObjectDB.instance.m_items.ToList())
            {
                if (item == null)
                {
                    continue;
                }

                if (filter != null && item.name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                // Items with no ItemDrop component or no item data give null here and are skipped,
                // because they have no stats to describe.
                ItemDrop.ItemData.SharedData shared = item.GetComponent<ItemDrop>()?.m_itemData?.m_shared;

                if (shared == null)
                {
                    continue;
                }

                // When two entries share a prefab name, the first is kept and each later one is
                // logged and skipped, so every key in the dump is unique.
                if (dump.ItemAdditions.ContainsKey(item.name))
                {
                    Logger.LogWarning($"{item.name} was already added to the list of items and will be skipped.");
                    continue;
                }

                if (ValConfig.EnableDebugMode.Value)
                {
                    Logger.LogInfo($"Building item definition {item.name}");
                }

                dump.ItemAdditions.Add(item.name, DescribeItem(item.name, shared));
            }

            if (ValConfig.EnableDebugMode.Value)
            {
                Logger.LogInfo("Serializing and printing items.");
            }

            // This StreamWriter constructor overwrites any earlier dump, and the using block
            // flushes and closes the file once the YAML is written.
            using (StreamWriter outputFile = new StreamWriter(outputPath))
            {
                // Each header line starts with "#", so it is a YAML comment and the file stays
                // valid YAML.
                outputFile.WriteLine("# Reference dump of the items in the object DB, with the stats they currently have.");
                outputFile.WriteLine("# This file is NOT loaded by the mod, it is here so you can see what the numbers are.");
                outputFile.WriteLine("#");
                outputFile.WriteLine("# To change one of these items, copy its entry into your own Items.yaml and delete");
                outputFile.WriteLine("# every line you do not want to change - anything left out keeps its current value.");
                outputFile.WriteLine("# To create a new item from one instead, set 'action: Add', point 'clonedFrom' at the");
                outputFile.WriteLine("# prefab below and give 'prefab' a new unique name.");
                outputFile.WriteLine();
                outputFile.WriteLine(ValConfig.yamlserializer.Serialize(dump));
            }

            // The count covers only the entries added, after the filter, the null, no-stats and
            // duplicate skips.
            ItemCommandUtils.Respond($"Dumped {dump.ItemAdditions.Count} item(s) to {outputPath}");
        }

        /// <summary>
        /// Describes an item with the stats read off its SharedData. Optional sections are only
        /// written when the item uses them; a null means "leave this alone".
        /// </summary>
        private static ItemAddition DescribeItem(string prefabName, ItemDrop.ItemData.SharedData shared)
        {
            // Each entry is written as a Modify of its own prefab, so it can be copied into
            // Items.yaml without changes. questItem is written only when true, and weightPerLevel
            // only when it is not zero; otherwise they stay null, which means the value is left
            // alone.
            ItemAddition addition = new ItemAddition
            {
                action = ItemAction.Modify,
                prefab = prefabName,
                name = shared.m_name,
                description = shared.m_description,
                weight = shared.m_weight,
                maxStackSize = shared.m_maxStackSize,
                value = shared.m_value,
                teleportable = shared.m_teleportable,
                questItem = shared.m_questItem ? true : null,
                equipDuration = shared.m_equipDuration,
                appendToolTip = shared.m_appendToolTip != null ? shared.m_appendToolTip.gameObject.name : null,
                quality = new ItemQuality
                {
                    maxLevel = shared.m_maxQuality,
                    weightPerLevel = shared.m_scaleWeightByQuality == 0f ? null : shared.m_scaleWeightByQuality
                }
            };

            // Upgrade and break settings are included only for items with more than one quality
            // level; an item with maxQuality 1 gets a quality section holding only maxLevel and
            // weightPerLevel.
            if (shared.m_maxQuality > 1)
            {
                addition.quality.upgradeChance = shared.m_upgradeChance;
                addition.quality.breakChance = shared.m_breakChance;
                addition.quality.upgradeSteps = shared.m_successUpgradeSteps;
                addition.quality.breakRefund = shared.m_breakReturnIngreientsAmount;
            }

            // The durability section exists only for items that use durability; for others it
            // stays null.
            if (shared.m_useDurability)
            {
                addition.durability = new ItemDurability
                {
                    enabled = true,
                    max = shared.m_maxDurability,
                    perLevel = shared.m_durabilityPerLevel,
                    drainPerUse = shared.m_useDurabilityDrain,
                    drainPerSecond = shared.m_durabilityDrain,
                    repairable = shared.m_canBeReparied,
                    destroyWhenBroken = shared.m_destroyBroken
                };
            }

            // Food stats are written when any food value is above zero or when the item is a
            // Consumable, so a Consumable with all three values at zero still gets a food section.
            if (shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f || shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
            {
                addition.food = new FoodStats
                {
                    health = shared.m_food,
                    stamina = shared.m_foodStamina,
                    eitr = shared.m_foodEitr,
                    duration = shared.m_foodBurnTime,
                    regen = shared.m_foodRegen,
                    eatAnimTime = shared.m_foodEatAnimTime,
                    isDrink = shared.m_isDrink,
                    consumeStatusEffect = shared.m_consumeStatusEffect?.name
                };
            }

            // usesAttacks also holds for a shield that builds block charges. isBlocker needs
            // positive block power on a shield or an attacking type other than Ammo: a sword with
            // block power 10 is a blocker, ammo with block power 10 is not, and any item with
            // block power 0 is not.
            bool usesAttacks = UsesAttacks(shared.m_itemType) || (shared.m_itemType == ItemDrop.ItemData.ItemType.Shield && shared.m_buildBlockCharges);
            bool isBlocker = shared.m_blockPower > 0f && (shared.m_itemType == ItemDrop.ItemData.ItemType.Shield || (UsesAttacks(shared.m_itemType) && shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo));

            // A weapon section is also written for items that do not use attacks but deal damage,
            // scale damage per level or have a tool tier; those get damage values without attacks.
            if (usesAttacks || shared.m_damages.HaveDamage() || shared.m_damagesPerLevel.HaveDamage() || shared.m_toolTier > 0)
            {
                addition.weapon = new WeaponStats
                {
                    damage = DescribeDamage(shared.m_damages),
                    damagePerLevel = DescribeDamage(shared.m_damagesPerLevel),
                    attackForce = shared.m_attackForce,
                    backstabBonus = shared.m_backstabBonus,
                    toolTier = shared.m_toolTier,
                    skill = shared.m_skillType.ToString(),
                    ammoType = string.IsNullOrEmpty(shared.m_ammoType) ? null : shared.m_ammoType,
                    dodgeable = shared.m_dodgeable,
                    blockable = shared.m_blockable,
                    hitVariant = shared.m_hitVariant >= 0 ? (int?)shared.m_hitVariant : null,
                    spawnOnHit = shared.m_spawnOnHit != null ? shared.m_spawnOnHit.name : null,
                    spawnOnHitTerrain = shared.m_spawnOnHitTerrain != null ? shared.m_spawnOnHitTerrain.name : null
                };

                // Attacks are written only for attacking types. The secondary attack is included
                // only when it exists and names an attack animation.
                if (usesAttacks)
                {
                    addition.weapon.primaryAttack = DescribeAttack(shared.m_attack);

                    if (shared.m_secondaryAttack != null && !string.IsNullOrEmpty(shared.m_secondaryAttack.m_attackAnimation))
                    {
                        addition.weapon.secondaryAttack = DescribeAttack(shared.m_secondaryAttack);
                    }
                }
            }

            // The blocking fields are filled only for blockers, and the block-charge limits
            // additionally need buildBlockCharges; an armor piece with armor 20 and block power 0
            // gets null for all of them.
            if (shared.m_armor > 0f || shared.m_blockPower > 0f || shared.m_movementModifier != 0f || shared.m_eitrRegenModifier != 0f || shared.m_heatResistanceModifier != 0f)
            {
                addition.armor = new ArmorStats
                {
                    armor = shared.m_armor,
                    armorPerLevel = shared.m_armorPerLevel,
                    blockPower = shared.m_blockPower,
                    blockPowerPerLevel = shared.m_blockPowerPerLevel,
                    deflectionForce = shared.m_deflectionForce,
                    deflectionForcePerLevel = shared.m_deflectionForcePerLevel,
                    movementModifier = shared.m_movementModifier,
                    eitrRegenModifier = shared.m_eitrRegenModifier,
                    heatResistanceModifier = shared.m_heatResistanceModifier == 0f ? null : shared.m_heatResistanceModifier,
                    timedBlockBonus = isBlocker ? shared.m_timedBlockBonus : null,
                    perfectBlockStaminaRegen = isBlocker ? shared.m_perfectBlockStaminaRegen : null,
                    buildBlockCharges = isBlocker ? shared.m_buildBlockCharges : null,
                    maxBlockCharges = isBlocker && shared.m_buildBlockCharges ? shared.m_maxBlockCharges : null,
                    blockChargeDecayTime = isBlocker && shared.m_buildBlockCharges ? shared.m_blockChargeDecayTime : null
                };
            }

            // The section is written only when at least one of the eight stamina modifiers is not
            // zero; when it is, all eight are written, zeros included.
            if (shared.m_homeItemsStaminaModifier != 0f || shared.m_jumpStaminaModifier != 0f || shared.m_attackStaminaModifier != 0f || shared.m_blockStaminaModifier != 0f || shared.m_dodgeStaminaModifier != 0f || shared.m_swimStaminaModifier != 0f || shared.m_sneakStaminaModifier != 0f || shared.m_runStaminaModifier != 0f)
            {
                addition.staminaModifiers = new StaminaModifiers
                {
                    homeItems = shared.m_homeItemsStaminaModifier,
                    jump = shared.m_jumpStaminaModifier,
                    attack = shared.m_attackStaminaModifier,
                    block = shared.m_blockStaminaModifier,
                    dodge = shared.m_dodgeStaminaModifier,
                    swim = shared.m_swimStaminaModifier,
                    sneak = shared.m_sneakStaminaModifier,
                    run = shared.m_runStaminaModifier
                };
            }

            // A blocker with no max adrenaline still gets a section, with max null and its block
            // and perfect-block values filled in.
            if (shared.m_maxAdrenaline > 0f || isBlocker)
            {
                addition.adrenaline = new AdrenalineStats
                {
                    max = shared.m_maxAdrenaline > 0f ? shared.m_maxAdrenaline : null,
                    block = isBlocker ? shared.m_blockAdrenaline : null,
                    perfectBlock = isBlocker ? shared.m_perfectBlockAdrenaline : null
                };
            }

            // One resistance is written for each damage modifier pair in the item's order; an
            // empty or null list leaves the section null.
            if (shared.m_damageModifiers != null && shared.m_damageModifiers.Count > 0)
            {
                addition.resistances = new List<DamageResistance>();

                foreach (HitData.DamageModPair pair in shared.m_damageModifiers)
                {
                    addition.resistances.Add(new DamageResistance
                    {
                        type = pair.m_type,
                        modifier = pair.m_modifier
                    });
                }
            }

            // The on-hit chance is written only when an on-hit status effect exists; every other
            // field holds the effect's name or null.
            if (shared.m_equipStatusEffect != null || shared.m_attackStatusEffect != null || shared.m_perfectBlockStatusEffect != null || shared.m_fullAdrenalineSE != null)
            {
                addition.statusEffects = new ItemStatusEffects
                {
                    equipped = shared.m_equipStatusEffect?.name,
                    onHit = shared.m_attackStatusEffect?.name,
                    onHitChance = shared.m_attackStatusEffect != null ? shared.m_attackStatusEffectChance : null,
                    perfectBlock = shared.m_perfectBlockStatusEffect?.name,
                    fullAdrenaline = shared.m_fullAdrenalineSE?.name
                };
            }

            // A set bonus is written only when the item names a set; its statusEffect can still be
            // null when the set has no effect.
            if (!string.IsNullOrEmpty(shared.m_setName))
            {
                addition.setBonus = new SetBonus
                {
                    name = shared.m_setName,
                    size = shared.m_setSize,
                    statusEffect = shared.m_setStatusEffect?.name
                };
            }

            return addition;
        }

        /// <summary>
        /// Copies a damage block; nonPlayer is only written when it is set.
        /// </summary>
        private static DamageValues DescribeDamage(HitData.DamageTypes damages) => new DamageValues
        {
            damage = damages.m_damage,
            blunt = damages.m_blunt,
            slash = damages.m_slash,
            pierce = damages.m_pierce,
            chop = damages.m_chop,
            pickaxe = damages.m_pickaxe,
            fire = damages.m_fire,
            frost = damages.m_frost,
            lightning = damages.m_lightning,
            poison = damages.m_poison,
            spirit = damages.m_spirit,
            nonPlayer = damages.m_nonPlayer == 0f ? null : damages.m_nonPlayer
        };

        /// <summary>
        /// Whether an item of this type has attacks worth writing out.
        /// </summary>
        private static bool UsesAttacks(ItemDrop.ItemData.ItemType type) => type
            is ItemDrop.ItemData.ItemType.OneHandedWeapon
            or ItemDrop.ItemData.ItemType.Bow
            or ItemDrop.ItemData.ItemType.Ammo
            or ItemDrop.ItemData.ItemType.TwoHandedWeapon
            or ItemDrop.ItemData.ItemType.Torch
            or ItemDrop.ItemData.ItemType.Tool
            or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;

        /// <summary>
        /// Describes an attack; projectile, reload and draw stats are only written when the attack uses them.
        /// </summary>
        private static AttackStats DescribeAttack(Attack attack)
        {
            // A null attack yields null, so primaryAttack can end up null even on an attacking
            // type.
            if (attack == null)
            {
                return null;
            }

            // Several fields are conditional: lastChainDamageMultiplier needs more than one chain
            // level, the three missing-health values are null when zero, spawnOnHitChance needs a
            // spawnOnHit prefab, projectile stats need a projectile prefab or the Projectile
            // attack type (so the projectile prefab can be null), reload stats need
            // m_requiresReload and draw stats need m_bowDraw.
            return new AttackStats
            {
                stamina = attack.m_attackStamina,
                eitr = attack.m_attackEitr,
                health = attack.m_attackHealth,
                healthPercentage = attack.m_attackHealthPercentage,
                adrenaline = attack.m_attackAdrenaline,
                useAdrenaline = attack.m_attackUseAdrenaline,
                speedFactor = attack.m_speedFactor,
                rotationSpeedFactor = attack.m_speedFactorRotation,
                damageMultiplier = attack.m_damageMultiplier,
                forceMultiplier = attack.m_forceMultiplier,
                staggerMultiplier = attack.m_staggerMultiplier,
                lastChainDamageMultiplier = attack.m_attackChainLevels > 1 ? attack.m_lastChainDamageMultiplier : null,
                damageMultiplierPerMissingHealth = attack.m_damageMultiplierPerMissingHP == 0f ? null : attack.m_damageMultiplierPerMissingHP,
                damageMultiplierByHealthMissing = attack.m_damageMultiplierByTotalHealthMissing == 0f ? null : attack.m_damageMultiplierByTotalHealthMissing,
                staminaReturnPerMissingHealth = attack.m_staminaReturnPerMissingHP == 0f ? null : attack.m_staminaReturnPerMissingHP,
                range = attack.m_attackRange,
                height = attack.m_attackHeight,
                angle = attack.m_attackAngle,
                rayWidth = attack.m_attackRayWidth,
                multiHit = attack.m_multiHit,
                lowerDamagePerHit = attack.m_lowerDamagePerHit,
                hitTerrain = attack.m_hitTerrain,
                hitFriendly = attack.m_hitFriendly,
                hitThroughWalls = attack.m_hitThroughWalls,
                recoilPushback = attack.m_recoilPushback,
                selfDamage = attack.m_selfDamage,
                consumeItem = attack.m_consumeItem,
                raiseSkillAmount = attack.m_raiseSkillAmount,
                startNoise = attack.m_attackStartNoise,
                hitNoise = attack.m_attackHitNoise,
                spawnOnTrigger = attack.m_spawnOnTrigger != null ? attack.m_spawnOnTrigger.name : null,
                spawnOnHit = attack.m_spawnOnHit != null ? attack.m_spawnOnHit.name : null,
                spawnOnHitChance = attack.m_spawnOnHit != null ? attack.m_spawnOnHitChance : null,
                projectile = attack.m_attackProjectile != null || attack.m_attackType == Attack.AttackType.Projectile ? new ProjectileStats
                {
                    prefab = attack.m_attackProjectile != null ? attack.m_attackProjectile.name : null,
                    velocity = attack.m_projectileVel,
                    velocityMin = attack.m_projectileVelMin,
                    accuracy = attack.m_projectileAccuracy,
                    accuracyMin = attack.m_projectileAccuracyMin,
                    skillAccuracy = attack.m_skillAccuracy,
                    count = attack.m_projectiles,
                    bursts = attack.m_projectileBursts,
                    burstInterval = attack.m_burstInterval,
                    launchAngle = attack.m_launchAngle
                } : null,
                reload = attack.m_requiresReload ? new ReloadStats
                {
                    time = attack.m_reloadTime,
                    staminaDrain = attack.m_reloadStaminaDrain,
                    eitrDrain = attack.m_reloadEitrDrain
                } : null,
                draw = attack.m_bowDraw ? new DrawStats
                {
                    durationMin = attack.m_drawDurationMin,
                    staminaDrain = attack.m_drawStaminaDrain,
                    eitrDrain = attack.m_drawEitrDrain
                } : null
            };
        }

        /// <summary>
        /// Offers the same completion options as the texture dump command: every non-null item name
        /// in the object DB, or an empty list when the object DB is not loaded.
        /// </summary>
        public override List<string> CommandOptionList()
        {
            List<string> options = new List<string>();

            if (ObjectDB.instance?.m_items == null)
            {
                return options;
            }

            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                if (item != null)
                {
                    options.Add(item.name);
                }
            }

            return options;
        }
    }
}
