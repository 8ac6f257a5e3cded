/*
 * Turns the entries in ItemDefinitions into game items. Entries other than Modify are cloned from
 * an existing prefab, given stats, icons, textures and an optional recipe, and registered through
 * Jotunn's ItemManager. Modify entries are grouped by target prefab and applied on top of that
 * prefab's restored original stats. Two session-long sets remember what was registered
 * (CreatedPrefabs) and what was changed (ModifiedPrefabs), so a reload reuses registered prefabs
 * and reverts modifications that are no longer configured, while TrackedItems and ModifiedItems
 * are rebuilt on each pass. Added items get their stats with name-based references held back, and
 * ResolveDeferredReferences applies those references afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using RecipeManager.Common;
using RecipeManager.Common.DataObjects;
using RecipeManager.Patches;
using UnityEngine;
using Logger = RecipeManager.Common.Logger;
using SharedData = ItemDrop.ItemData.SharedData;

namespace RecipeManager
{
    /// <summary>
    /// Everything here is static, so every pass and every reload within a session works on the same
    /// collections.
    /// </summary>
    internal class ItemUpdater
    {
        /// <summary>
        /// Maps an entry key to its definition. It is read by every pass here, and a null value is
        /// skipped by all of them, though only CreateCustomItems logs it.
        /// </summary>
        public static Dictionary<string, ItemAddition> ItemDefinitions = new Dictionary<string, ItemAddition>();

        // everything this mod has a hand in, so a reload can find it
        public static List<TrackedItem> TrackedItems = new List<TrackedItem>();
        /// <summary>
        /// Holds one entry per applied Modify definition, so a prefab targeted by three definitions
        /// appears three times, each with its own definition for ResolveDeferredReferences.
        /// </summary>
        public static List<TrackedItem> ModifiedItems = new List<TrackedItem>();

        // prefab names already registered this session, which cannot be registered again
        private static readonly HashSet<string> CreatedPrefabs = new HashSet<string>();

        // existing prefabs already modified this session, so a reload can put them back
        private static readonly HashSet<string> ModifiedPrefabs = new HashSet<string>();

        // creates every item this mod adds
        public static void CreateCustomItems()
        {
            // Cleared before the empty check, so an empty configuration also drops the entries
            // left by an earlier call.
            TrackedItems.Clear();

            if (ItemDefinitions.Count == 0) return;

            foreach (KeyValuePair<string, ItemAddition> definition in ItemDefinitions)
            {
                if (definition.Value == null)
                {
                    Logger.LogError($"Item entry '{definition.Key}' is empty, it needs at least an action and a prefab. Skipping.");
                    continue;
                }

                // Modify entries belong to ApplyItemModifications; every other action, Remove
                // included, goes on to CreateCustomItem.
                if (definition.Value.action == ItemAction.Modify) continue;

                // A throwing definition is logged and skipped so that the remaining definitions
                // still register.
                try
                {
                    CreateCustomItem(definition.Key, definition.Value);
                }
                catch (Exception e)
                {
                    Logger.LogError($"Item addition '{definition.Key}' failed and will be skipped. Error: {e}");
                }
            }

            // The count includes prefabs reused from an earlier load, not only the ones newly
            // created by this call.
            if (TrackedItems.Count > 0)
            {
                Logger.LogInfo($"Registered {TrackedItems.Count} custom item(s).");
            }
        }

        /// <summary>
        /// Each definition is validated, then Remove returns early, a prefab registered earlier
        /// this session is reused, or a new clone is reset, filled in, registered with Jotunn and
        /// given an optional recipe. Only the reuse path and a fully successful clone end up in
        /// TrackedItems.
        /// </summary>
        private static void CreateCustomItem(string modificationName, ItemAddition def)
        {
            if (!ValidateDefinition(modificationName, def)) return;

            // Remove creates nothing; a prefab already registered this session stays registered,
            // so the user is told to restart.
            if (def.action == ItemAction.Remove)
            {
                if (CreatedPrefabs.Contains(def.prefab))
                {
                    Logger.LogWarning($"Item addition '{modificationName}' is set to Remove, but {def.prefab} was already registered this session. " +
                                      "Restart the game to fully remove it.");
                }
                return;
            }

            TrackedItem tracked = new TrackedItem
            {
                action = def.action,
                prefab = def.prefab,
                clonedFrom = def.clonedFrom,
                definition = def
            };

            // A prefab name registers only once per session, so a later load updates stats on the
            // existing prefab. Icons, textures and the recipe are not applied again on this path.
            if (CreatedPrefabs.Contains(def.prefab))
            {
                // registered on a previous load, so the same prefab serves every world and save
                GameObject existing = PrefabManager.Instance.GetPrefab(def.prefab);
                if (existing == null)
                {
                    Logger.LogWarning($"{def.prefab} was registered earlier but can no longer be resolved, skipping.");
                    return;
                }

                ApplyStatsOnly(existing, def);
                tracked.itemPrefab = existing;
                TrackedItems.Add(tracked);
                return;
            }

            // A name taken by the game or by another mod is refused rather than overwritten.
            if (PrefabManager.Instance.GetPrefab(def.prefab) != null)
            {
                Logger.LogError($"Item addition '{modificationName}' wants to create the prefab '{def.prefab}', " +
                                $"but a prefab with that name already exists. Prefab names must be globally unique, and changing an item that " +
                                $"already exists is done with 'action: Modify'. This addition will be skipped.");
                return;
            }

            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(def.prefab, def.clonedFrom);
            if (prefab == null)
            {
                Logger.LogError($"Item addition '{modificationName}' could not clone '{def.clonedFrom}'. Check that the prefab name is spelled correctly. " +
                                $"This addition will be skipped.");
                return;
            }

            // Every later step edits the ItemDrop's shared data, so a source without one cannot
            // become an item.
            if (prefab.GetComponent<ItemDrop>() == null)
            {
                Logger.LogError($"'{def.clonedFrom}' has no ItemDrop component, so it cannot be used as the source for an item. Item addition '{modificationName}' will be skipped.");
                return;
            }

            // start from a clean copy so the stats and art from other mods cloning the same item are not carried over
            ItemAttributes.RestoreOriginal(def.clonedFrom, GetSharedData(prefab));

            // Stats and art are written into the clone before Jotunn wraps and registers it.
            ApplyDefinition(prefab, def);

            CustomItem ci = new CustomItem(prefab, false);

            if (!ci.IsValid())
            {
                Logger.LogError($"The item created by '{modificationName}' is not valid and will be skipped.");
                return;
            }

            // A rejected item is not recorded in CreatedPrefabs or TrackedItems.
            if (!ItemManager.Instance.AddItem(ci))
            {
                Logger.LogError($"Jotunn rejected the item created by '{modificationName}'. This addition will be skipped.");
                return;
            }

            // The name is recorded only once Jotunn has accepted the item; from then on, later
            // loads take the reuse branch above.
            CreatedPrefabs.Add(def.prefab);
            tracked.itemPrefab = prefab;
            tracked.customItem = ci;

            // The recipe is built only when the item is first created, so reused prefabs keep the
            // recipe registered then.
            if (def.recipe != null)
            {
                CustomRecipe recipe = BuildRecipe(modificationName, def);
                // A failed recipe registration still leaves the item tracked and usable; only
                // crafting is lost.
                if (recipe != null && !ItemManager.Instance.AddRecipe(recipe))
                {
                    Logger.LogWarning($"Could not register the recipe for '{modificationName}'. The item exists but will not be craftable.");
                }
            }

            TrackedItems.Add(tracked);

            Logger.LogInfo($"Created item {def.prefab} from {def.clonedFrom}.");
        }

        // checks a definition has the two things every action needs before anything else is done with it
        private static bool ValidateDefinition(string modificationName, ItemAddition def)
        {
            // Every action needs a prefab name, Remove included.
            if (string.IsNullOrEmpty(def.prefab))
            {
                Logger.LogError($"Item addition '{modificationName}' has no 'prefab' set. This is the name of the new item and is required. Skipping.");
                return false;
            }

            // Remove clones nothing, so only Remove may leave clonedFrom empty.
            if (def.action != ItemAction.Remove && string.IsNullOrEmpty(def.clonedFrom))
            {
                Logger.LogError($"Item addition '{modificationName}' has no 'clonedFrom' set. This is the existing prefab to copy and is required. " +
                                $"If you meant to change an item that already exists, use 'action: Modify' instead. Skipping.");
                return false;
            }

            // The comparison is ordinal, so "Bow" and "bow" pass this check and count as two
            // different names.
            if (string.Equals(def.prefab, def.clonedFrom, StringComparison.Ordinal))
            {
                Logger.LogError($"Item addition '{modificationName}' has 'prefab' and 'clonedFrom' set to the same value ({def.prefab}). " +
                                $"The new item needs its own unique name, and changing the original in place is done with 'action: Modify'. Skipping.");
                return false;
            }

            return true;
        }

        // applies stats then art, used for every item this mod adds
        public static void ApplyDefinition(GameObject prefab, ItemAddition def)
        {
            // Art is applied only when the prefab has shared item data to put it on.
            if (!ApplyStatsOnly(prefab, def)) return;

            // An added item with no icon cannot be picked up, so this path warns; existing items
            // being modified pass false.
            ApplyArt(prefab, def.prefab, true);
        }

        private static bool ApplyStatsOnly(GameObject prefab, ItemAddition def)
        {
            SharedData shared = GetSharedData(prefab);
            if (shared == null)
            {
                Logger.LogWarning($"{def.prefab} has no usable ItemDrop data, nothing to apply.");
                return false;
            }

            // keep a separate pristine copy, because the calls below modify "shared" directly
            ItemAttributes.CaptureOriginal(def.prefab, shared);
            // Restoring straight after the capture means each pass starts from the original
            // values, so a reload does not build on values the previous pass already changed.
            ItemAttributes.RestoreOriginal(def.prefab, shared);

            // False holds back name-based references, which ResolveDeferredReferences applies
            // later with true.
            ApplyStats(shared, def, false);

            // The single definition goes in an array because the same helper takes the whole list
            // of definitions for a Modify target.
            ItemAttributes.ApplyDefaultHitVariant(shared, new[] { def });

            return true;
        }

        private static void ApplyStats(SharedData shared, ItemAddition def, bool referencesAvailable)
        {
            // A Modify entry keeps the item's current name unless it sets one; an added item
            // always gets a name and falls back to its prefab name.
            if (def.action == ItemAction.Modify)
            {
                // only for deliberate changes
                if (!string.IsNullOrEmpty(def.name))
                {
                    // The name and the description resolve with the same prefix and prefab but
                    // different suffixes, so each gets its own token.
                    shared.m_name = Tokens.Resolve(def.name, Tokens.ItemPrefix, def.prefab, string.Empty);
                }
            }
            else
            {
                shared.m_name = ResolveNameToken(def);
            }

            // always apply desc
            string desc = Tokens.Resolve(def.description, Tokens.ItemPrefix, def.prefab, "_desc");
            // Only a non-null result replaces the description; otherwise the text restored from
            // the original stays.
            if (desc != null)
            {
                shared.m_description = desc;
            }

            // The flag decides whether references that name other prefabs are applied now or left
            // for the deferred pass.
            ItemAttributes.Apply(shared, def, referencesAvailable);
        }

        /// <summary>
        /// The current icons go to the loader along with the prefab name, and they are replaced
        /// only when the loader returns at least one sprite.
        /// </summary>
        private static void ApplyArt(GameObject prefab, string prefabName, bool warnWhenIconless)
        {
            SharedData shared = GetSharedData(prefab);
            if (shared == null) return;

            Sprite[] icons = TextureTools.LoadIcons(prefabName, shared.m_icons);
            if (icons != null && icons.Length > 0)
            {
                shared.m_icons = icons;
            }
            else if (warnWhenIconless)
            {
                Logger.LogWarning(
                    $"{prefabName} ended up with no icons and would not be pickupable. Check that the prefab it was cloned from has an icon.");
            }

            // Returns the number of texture overrides applied; nothing is logged when that number
            // is zero.
            int textures = TextureTools.ApplyTextureOverrides(prefab, prefabName);
            if (textures > 0)
            {
                Logger.LogInfo($"Applied {textures} texture override(s) to {prefabName}.");
            }
        }

        #region Modifications to existing items

        // applies every 'action: Modify' entry
        public static void ApplyItemModifications()
        {
            ApplyItemModifications(true);
        }
        /// <summary>
        /// RefreshStatusEffectReferences passes false to skip loading icons and textures.
        /// </summary>
        private static void ApplyItemModifications(bool withArt)
        {
            // Grouping first lets every definition for one prefab apply after a single restore, so
            // the second entry on an item does not wipe out the first.
            Dictionary<string, List<ItemAddition>> byPrefab = GroupModificationsByPrefab();

            // Reverts prefabs changed earlier but no longer targeted. For example, with
            // ModifiedPrefabs {A, B} and a configuration targeting {B, C}, A is restored while B
            // and C are applied again.
            RevertPrefabs(Except(ModifiedPrefabs, byPrefab.Keys));
            // Cleared after the revert and before the loop, because ApplyModification appends to
            // it.
            ModifiedItems.Clear();

            int modified = 0;

            foreach (KeyValuePair<string, List<ItemAddition>> entry in byPrefab)
            {
                try
                {
                    // The count is of prefabs, not of definitions.
                    if (ApplyModification(entry.Key, entry.Value, withArt)) modified++;
                }
                catch (Exception e)
                {
                    Logger.LogError($"Could not modify {entry.Key}. Error: {e}");
                }
            }

            if (modified > 0) Logger.LogInfo($"Applied modifications to {modified} existing item(s).");
        }

        /// <summary>
        /// The prefab is resolved, its original is captured and restored, and then every definition
        /// is applied in list order, so a later definition's name replaces an earlier one's. After
        /// that come the hit variant chosen from all definitions, the optional art, and the record
        /// in ModifiedPrefabs.
        /// </summary>
        private static bool ApplyModification(string prefabName, List<ItemAddition> definitions, bool withArt)
        {
            GameObject prefab = ResolveItemPrefab(prefabName);
            if (prefab == null)
            {
                Logger.LogWarning($"No item named '{prefabName}' could be found, the modification targeting it will be skipped. " +
                                  "Prefab names are case sensitive, run RM_Items_PrintAll to see the ones that exist.");
                return false;
            }

            SharedData shared = GetSharedData(prefab);
            if (shared == null)
            {
                Logger.LogWarning($"'{prefabName}' has no usable ItemDrop data, the modification targeting it will be skipped.");
                return false;
            }

            ItemAttributes.CaptureOriginal(prefabName, shared);
            ItemAttributes.RestoreOriginal(prefabName, shared);

            foreach (ItemAddition def in definitions)
            {
                // True applies references straight away here, unlike the path for added items.
                ApplyStats(shared, def, true);
                ModifiedItems.Add(new TrackedItem
                {
                    action = ItemAction.Modify,
                    prefab = prefabName,
                    itemPrefab = prefab,
                    definition = def
                });
            }

            ItemAttributes.ApplyDefaultHitVariant(shared, definitions);

            if (withArt) ApplyArt(prefab, prefabName, false);

            // Recorded so that a later pass can revert it once the configuration stops targeting
            // it.
            ModifiedPrefabs.Add(prefabName);

            if (ValConfig.EnableDebugMode.Value) Logger.LogInfo($"Modified {prefabName}.");
            return true;
        }

        private static Dictionary<string, List<ItemAddition>> GroupModificationsByPrefab()
        {
            Dictionary<string, List<ItemAddition>> byPrefab = new Dictionary<string, List<ItemAddition>>();

            foreach (KeyValuePair<string, ItemAddition> definition in ItemDefinitions)
            {
                ItemAddition def = definition.Value;
                if (def == null || def.action != ItemAction.Modify) continue;

                if (string.IsNullOrEmpty(def.prefab))
                {
                    Logger.LogError($"Item modification '{definition.Key}' has no 'prefab' set. This is the item to change and is required. Skipping.");
                    continue;
                }

                // This only catches prefabs already in CreatedPrefabs, so it relies on
                // CreateCustomItems having run earlier in the session.
                if (CreatedPrefabs.Contains(def.prefab))
                {
                    Logger.LogError($"Item modification '{definition.Key}' targets {def.prefab}, which is an item this mod adds. Put the stats on " +
                                    $"that 'action: Add' entry instead of modifying it separately. Skipping.");
                    continue;
                }

                List<ItemAddition> entries;
                if (!byPrefab.TryGetValue(def.prefab, out entries))
                {
                    entries = new List<ItemAddition>();
                    byPrefab.Add(def.prefab, entries);
                }
                entries.Add(def);
            }

            return byPrefab;
        }

        public static void RevertItemModifications()
        {
            // A copy is passed because RevertPrefabs removes names from ModifiedPrefabs while it
            // loops.
            RevertPrefabs(new List<string>(ModifiedPrefabs));

            ModifiedItems.Clear();
        }

        private static void RevertPrefabs(List<string> prefabNames)
        {
            foreach (string prefabName in prefabNames)
            {
                // A failed lookup yields null, which GetSharedData passes straight through.
                SharedData shared = GetSharedData(ResolveItemPrefab(prefabName));

                if (shared == null)
                {
                    Logger.LogWarning($"{prefabName} can no longer be resolved, its original stats could not be restored.");
                }
                else if (ItemAttributes.RestoreOriginal(prefabName, shared) && ValConfig.EnableDebugMode.Value)
                {
                    Logger.LogInfo($"Restored the original stats of {prefabName}.");
                }

                // The name is dropped even when the restore failed, so an unresolvable prefab is
                // not tried again on every pass.
                ModifiedPrefabs.Remove(prefabName);
            }
        }

        /// <summary>
        /// Builds a new list in source order rather than a lazy query, which RevertPrefabs needs
        /// because it edits ModifiedPrefabs while it loops.
        /// </summary>
        private static List<string> Except(IEnumerable<string> source, ICollection<string> exclude)
        {
            List<string> result = new List<string>();
            foreach (string value in source)
            {
                if (!exclude.Contains(value)) result.Add(value);
            }
            return result;
        }

        // looks a prefab up the same way the game does, so it finds ones registered by jotunn
        private static GameObject ResolveItemPrefab(string prefabName)
        {
            GameObject prefab = null;
            if (ObjectDB.instance != null) prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            // Falls back to Jotunn's registry when ObjectDB does not exist yet or does not list
            // the name.
            if (prefab == null) prefab = PrefabManager.Instance.GetPrefab(prefabName);
            return prefab;
        }

        private static SharedData GetSharedData(GameObject prefab)
        {
            // Null in gives null out, so callers can pass a failed lookup straight in.
            if (prefab == null) return null;

            ItemDrop item = prefab.GetComponent<ItemDrop>();
            return item?.m_itemData?.m_shared;
        }

        #endregion

        #region References

        // applies the name-based references of every tracked item
        public static void ResolveDeferredReferences()
        {
            ResolveDeferredReferences(TrackedItems);
            ResolveDeferredReferences(ModifiedItems);
        }

        /// <summary>
        /// Entries with no definition or no prefab are skipped, and true lets every reference
        /// resolve now.
        /// </summary>
        private static void ResolveDeferredReferences(List<TrackedItem> tracked)
        {
            foreach (TrackedItem item in tracked)
            {
                if (item.definition == null || item.itemPrefab == null) continue;

                SharedData shared = GetSharedData(item.itemPrefab);
                if (shared == null) continue;

                ItemAttributes.ApplyReferences(shared, item.definition, true);
            }
        }

        // a definition whose name was mistyped in the YAML falling back to the prefab name is one of the more common
        // ways an item ends up with the wrong title, so it is called out rather than left to go unnoticed
        private static string ResolveNameToken(ItemAddition def)
        {
            // An empty name makes the prefab name the source of the display name, which is why it
            // is warned about.
            if (string.IsNullOrEmpty(def.name))
            {
                Logger.LogWarning($"Item addition for {def.prefab} has no 'name' set. Falling back to the prefab name - set 'name' to give it a proper display name.");
                return Tokens.Resolve(def.prefab, Tokens.ItemPrefix, def.prefab, string.Empty);
            }

            return Tokens.Resolve(def.name, Tokens.ItemPrefix, def.prefab, string.Empty);
        }

        #endregion

        #region Recipes

        /// <summary>
        /// Builds the Jotunn configuration from the valid ingredients, then writes onto the
        /// resulting Recipe the options the configuration cannot carry: requirement details,
        /// per-level upgrade costs and a station level cap.
        /// </summary>
        private static CustomRecipe BuildRecipe(string modificationName, ItemAddition def)
        {
            ItemRecipe itemRecipe = def.recipe;

            List<RequirementConfig> ingredients = new List<RequirementConfig>();
            // Kept in step with ingredients, so index i pairs each requirement with the entry it
            // came from.
            List<Ingrediant> ingredientByIndex = new List<Ingrediant>();
            // A missing ingredient list counts as empty, which still gives a recipe with no
            // requirements.
            foreach (Ingrediant ingrediant in itemRecipe.ingredients ?? new List<Ingrediant>())
            {
                // a null entry, as from "- " with nothing behind it, would otherwise throw on the first read below and
                // take down the item and every one registered alongside it
                if (ingrediant == null || string.IsNullOrEmpty(ingrediant.prefab))
                {
                    Logger.LogWarning($"Recipe for '{modificationName}' has an ingredient with no prefab set, it will be ignored.");
                    continue;
                }

                RequirementConfig requirement = new RequirementConfig
                {
                    Item = ingrediant.prefab,
                    Amount = ingrediant.craftCost.GetValueOrDefault(),
                    AmountPerLevel = ingrediant.upgradeCost.GetValueOrDefault()
                };

                // An ingredient with only an upgradeCosts list has both amounts at 0; setting
                // AmountPerLevel to 1 lets it pass the validity check below.
                if (requirement.Amount == 0 && requirement.AmountPerLevel == 0 &&
                    ingrediant.upgradeCosts != null && ingrediant.upgradeCosts.Count > 0)
                {
                    requirement.AmountPerLevel = 1;
                }

                // A dropped requirement is also left out of ingredientByIndex, so the two lists
                // stay aligned.
                if (!requirement.IsValid()) continue;

                ingredients.Add(requirement);
                ingredientByIndex.Add(ingrediant);
            }

            string craftingStation = StationPrefabName(modificationName, itemRecipe.craftedAt);

            // An unset craftAmount or minStationLevel defaults to 1, and an unset repair station
            // uses the crafting station.
            var configuration = new RecipeConfig
            {
                Name = $"Recipe_{def.prefab}",
                Item = def.prefab,
                Amount = itemRecipe.craftAmount ?? 1,
                CraftingStation = craftingStation,
                RepairStation = string.IsNullOrEmpty(itemRecipe.repairAt) ? craftingStation : StationPrefabName(modificationName, itemRecipe.repairAt),
                MinStationLevel = itemRecipe.minStationLevel ?? 1,
                RequireOnlyOneIngredient = itemRecipe.anyOneResource ?? false,
                Enabled = true,
                Requirements = ingredients.ToArray()
            };

            // every option jotunn does not expose has to be applied to the result, or what the yaml says is silently ignored
            CustomRecipe customRecipe = new CustomRecipe(configuration);
            // If Jotunn built no Recipe, none of the extra options are applied.
            if (customRecipe.Recipe != null)
            {
                customRecipe.Recipe.m_resources = RecipeFields.ApplyRequirements(
                    customRecipe.Recipe.m_resources, ingredientByIndex, null, null);

                // Bounded by both lengths, so a change in array length from ApplyRequirements
                // cannot index past either list.
                for (int i = 0; i < ingredientByIndex.Count && i < customRecipe.Recipe.m_resources.Length; i++)
                {
                    // ItemUsers records which definitions rely on this feature.
                    if (RecipeUpgradeCosts.Register(RecipeUpgradeCosts.FromItems, customRecipe.Recipe.m_resources[i],
                                                    ingredientByIndex[i], $"The recipe for '{modificationName}'"))
                    {
                        RecipeUpgradeCosts.ItemUsers.Add(modificationName);
                    }
                }

                if (RecipeStationLevelCap.Register(RecipeStationLevelCap.FromItems, customRecipe.Recipe, itemRecipe.maxStationLevel,
                                                   $"The recipe for '{modificationName}'"))
                {
                    RecipeStationLevelCap.ItemUsers.Add(modificationName);
                }
            }

            return customRecipe;
        }

        // resolves a recipe's station to its prefab name, falling back to the configured text
        private static string StationPrefabName(string modificationName, string configured)
        {
            // Null means the recipe needs no station.
            if (string.IsNullOrEmpty(configured) || StationRef.IsNone(configured)) return null;

            CraftingStation station = StationRef.Resolve(configured);
            if (station != null) return StationRef.NameOf(station);

            // Text starting with "$" looks like a localization token rather than a prefab name, so
            // a warning is logged; the text is still returned unchanged.
            if (configured.StartsWith("$", StringComparison.Ordinal))
            {
                Logger.LogWarning($"The recipe for '{modificationName}' names the station {configured}, which matches no crafting station. " +
                                  "Use the station's prefab name, such as piece_workbench.");
            }
            return configured;
        }

        #endregion

        #region Config reload and refresh

        /// <summary>
        /// Runs when the configuration reloads during play. Only prefabs registered this session
        /// can be refreshed; new additions wait for a restart, and removed ones stay registered.
        /// </summary>
        public static void ReapplyExistingItems()
        {
            HashSet<string> definedPrefabs = new HashSet<string>();
            List<TrackedItem> stillTracked = new List<TrackedItem>();

            foreach (KeyValuePair<string, ItemAddition> definition in ItemDefinitions)
            {
                ItemAddition def = definition.Value;
                if (def == null || string.IsNullOrEmpty(def.prefab)) continue;
                // Remove and Modify entries have nothing registered to refresh; modifications are
                // handled at the end.
                if (def.action == ItemAction.Remove || def.action == ItemAction.Modify) continue;

                definedPrefabs.Add(def.prefab);

                if (!CreatedPrefabs.Contains(def.prefab))
                {
                    Logger.LogWarning($"'{definition.Key}' defines a new item ({def.prefab}) which cannot be added while the game is running. " +
                                      "Restart the game or return to the main menu to create it.");
                    continue;
                }

                GameObject prefab = PrefabManager.Instance.GetPrefab(def.prefab);
                if (prefab == null)
                {
                    Logger.LogWarning($"{def.prefab} was registered but can no longer be resolved, skipping.");
                    continue;
                }

                try
                {
                    ApplyDefinition(prefab, def);
                    if (ValConfig.EnableDebugMode.Value) Logger.LogInfo($"Refreshed {def.prefab}.");
                }
                catch (Exception e)
                {
                    Logger.LogError($"Could not refresh {def.prefab}. Error: {e}");
                }

                // The entry is tracked even when the refresh threw, and it keeps the CustomItem
                // found by prefab name in the old list.
                stillTracked.Add(new TrackedItem
                {
                    action = def.action,
                    prefab = def.prefab,
                    clonedFrom = def.clonedFrom,
                    itemPrefab = prefab,
                    customItem = TrackedItems.Find(item => item.prefab == def.prefab)?.customItem,
                    definition = def
                });
            }

            // The existing list is filled in place instead of replaced, so anything holding a
            // reference to it sees the new contents.
            TrackedItems.Clear();
            TrackedItems.AddRange(stillTracked);

            // Each registered prefab no longer defined gets a warning, since it cannot be
            // unregistered during play.
            foreach (string registered in CreatedPrefabs)
            {
                if (definedPrefabs.Contains(registered)) continue;
                Logger.LogWarning($"{registered} was removed from the configuration but is already registered. Restart the game to remove it.");
            }

            // Modifications run after the added items are refreshed, including art.
            ApplyItemModifications();
            // Only TrackedItems needs this, because ApplyItemModifications already applied
            // references for modified items.
            ResolveDeferredReferences(TrackedItems);
        }

        /// <summary>
        /// Re-runs stats for added items and modifications, without icons or textures, then applies
        /// references to the added items again.
        /// </summary>
        public static void RefreshStatusEffectReferences()
        {
            foreach (TrackedItem tracked in TrackedItems)
            {
                if (tracked.definition == null || tracked.itemPrefab == null) continue;

                try
                {
                    ApplyStatsOnly(tracked.itemPrefab, tracked.definition);
                }
                catch (Exception e)
                {
                    Logger.LogError($"Could not refresh {tracked.prefab}. Error: {e}");
                }
            }

            // False skips icons and textures for modified items, as the loop above does for added
            // ones.
            ApplyItemModifications(false);
            ResolveDeferredReferences(TrackedItems);
        }

        #endregion
    }
}
