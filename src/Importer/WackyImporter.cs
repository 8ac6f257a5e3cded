/*
 * Converts a folder of source-mod YAML files into this mod's own YAML entry files, plus a report.
 * Run scans the folder and imports status effects first, then items, recipes and pieces. Later
 * importers can then find what earlier ones recorded in ClonedItems and CreatedEffects. Every
 * other file type is only marked as skipped, and Write serializes the five entry dictionaries and
 * copies the queued icons. The helpers are called by the per-type importers with a WackyNode and a
 * FileResult. They read one key, log what it became in the node's Converted list, and add warnings
 * to the result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using RecipeManager.Common;
using RecipeManager.Common.DataObjects;
using UnityEngine;

namespace RecipeManager.Importer
{
    /// <summary>
    /// Reads a WackysDatabase install and writes RecipeManager yaml from it.
    /// </summary>
    internal class WackyImporter
    {
        internal const string OutputFolderName = "WackyImport";
        internal const string WackyDBGuid = "WackyMole.WackysDatabase";
        internal const string Visual = "visual changes are not part of RecipeManager, a texture override in its Textures folder can do some of this";
        internal const string NeedsPatch = "needs a game patch that RecipeManager does not have";
        internal const string NoEquivalent = "RecipeManager has no setting for this";
        internal readonly string Root;
        internal readonly string Output;
        /// <summary>
        /// True when the source mod is loaded in this game. SameAsGame then always answers false,
        /// because the live values may already hold that mod's changes.
        /// </summary>
        internal readonly bool WackyDBLoaded;

        /// <summary>
        /// Collects per-file results and general notes. Write renders it into ImportReport.txt as
        /// its very last step, so notes added while copying icons are included.
        /// </summary>
        internal readonly ImportReport Report = new ImportReport();

        /// <summary>
        /// Entries to be written, keyed by names from NewKey. Each dictionary becomes one output
        /// file, and an empty one deletes any earlier file of that name.
        /// </summary>
        internal readonly Dictionary<string, RecipeModification> Recipes = new Dictionary<string, RecipeModification>();
        internal readonly Dictionary<string, PieceModification> Pieces = new Dictionary<string, PieceModification>();
        internal readonly Dictionary<string, ConversionModification> Conversions = new Dictionary<string, ConversionModification>();
        internal readonly Dictionary<string, ItemAddition> Items = new Dictionary<string, ItemAddition>();
        internal readonly Dictionary<string, StatusEffectDefinition> StatusEffects = new Dictionary<string, StatusEffectDefinition>();

        /// <summary>The items this import adds as clones, which exist once its files are loaded.</summary>
        internal readonly HashSet<string> ClonedItems = new HashSet<string>();
        /// <summary>The status effects this import writes out before anything links to them.</summary>
        internal readonly HashSet<string> CreatedEffects = new HashSet<string>();

        /// <summary>
        /// Every key NewKey has handed out in this import, so entries made from different files
        /// never share a name.
        /// </summary>
        private readonly HashSet<string> usedKeys = new HashSet<string>();
        /// <summary>
        /// Icon copies queued by QueueIcon and carried out in Write. Each holds the full source
        /// path and the prefab whose Textures folder receives icon.png.
        /// </summary>
        private readonly List<(string source, string prefab)> icons = new List<(string source, string prefab)>();

        internal WackyImporter(string root)
        {
            // Made absolute so the report shows a full source path and FindIcon looks for the
            // Icons folder under it.
            Root = Path.GetFullPath(root);
            Output = Path.Combine(ValConfig.GetSecondaryConfigDirectoryPath(), OutputFolderName);
            // Chainloader.PluginInfos is keyed by plugin GUID, so this checks whether that plugin
            // was loaded.
            WackyDBLoaded = Chainloader.PluginInfos.ContainsKey(WackyDBGuid);
            Report.Source = Root;
            Report.Output = Output;
        }

        internal void Run()
        {
            if (WackyDBLoaded)
            {
                Report.General.Add("WackysDatabase is running in this game, so its own changes are part of what the import compared against. Run the import with WackysDatabase disabled for a more accurate report.");
            }

            // The scanner assigns each file one type, and the five passes below together cover
            // every type, so each file is handled exactly once.
            List<WackyFile> files = WackyFileScanner.Scan(Root);

            // Status effects and items go first, so recipes and pieces can refer to what they create.
            foreach (WackyFile file in files.Where(f => f.Type == WackyType.StatusEffect))
            {
                StatusEffectImporter.Import(this, file);
            }
            foreach (WackyFile file in files.Where(f => f.Type == WackyType.Item))
            {
                ItemImporter.Import(this, file);
            }
            foreach (WackyFile file in files.Where(f => f.Type == WackyType.Recipe))
            {
                RecipeImporter.Import(this, file);
            }
            foreach (WackyFile file in files.Where(f => f.Type == WackyType.Piece))
            {
                PieceImporter.Import(this, file);
            }

            foreach (WackyFile file in files.Where(f =>
                f.Type != WackyType.StatusEffect && f.Type != WackyType.Item &&
                f.Type != WackyType.Recipe && f.Type != WackyType.Piece))
            {
                // Report.Add creates the report entry for the file; Skipped holds the reason shown
                // there.
                Report.Add(file).Skipped = UnsupportedReason(file.Type);
            }

            // Runs only after all passes, so every dictionary and the icon queue are complete
            // before anything is written.
            Write();
        }

        /// <summary>
        /// Any type not listed, including ones added later to the enum, falls to the default
        /// reason.
        /// </summary>
        private static string UnsupportedReason(WackyType type)
        {
            switch (type)
            {
                case WackyType.Creature: return "RecipeManager does not change creatures";
                case WackyType.Pickable: return "RecipeManager does not change pickables";
                case WackyType.Treebase: return "RecipeManager does not change trees";
                case WackyType.Projectile: return "RecipeManager does not change projectiles";
                case WackyType.Aoe: return "RecipeManager does not change area effects";
                case WackyType.Material: return Visual;
                default: return "not a WackysDatabase data file";
            }
        }

        /// <summary>
        /// Parses the text as generic YAML. A top level that is not a map, such as a list, a scalar
        /// or an empty file, sets Skipped and returns null, so callers must check for null. An
        /// exception also becomes a skip reason instead of stopping the whole import.
        /// </summary>
        internal WackyNode Parse(WackyFile file, ImportReport.FileResult result)
        {
            try
            {
                object parsed = ValConfig.yamldeserializer.Deserialize<object>(file.Text);
                if (!(parsed is IDictionary<object, object>))
                {
                    result.Skipped = "it holds no settings";
                    return null;
                }
                return new WackyNode(parsed);
            }
            catch (Exception e)
            {
                result.Skipped = "it could not be read: " + e.Message;
                return null;
            }
        }

        /// <summary>
        /// Builds wacky_&lt;type&gt;_&lt;name&gt; and appends _2, _3 and so on until the key is
        /// neither used in this import nor in loaded. Example: if wacky_item_Sword is taken, this
        /// returns wacky_item_Sword_2, and a further call returns wacky_item_Sword_3.
        /// </summary>
        internal string NewKey(string type, string name, ICollection<string> loaded)
        {
            string key = "wacky_" + type + "_" + name;
            string unique = key;
            int n = 2;
            while (usedKeys.Contains(unique) || loaded.Contains(unique))
            {
                unique = $"{key}_{n}";
                n++;
            }
            usedKeys.Add(unique);
            return unique;
        }

        // ------------------------------------------------------------------ conversions

        internal static bool IsDelete(string value)
        {
            if (value == null)
            {
                return false;
            }
            // A dash or the word delete in any letter case, with surrounding spaces ignored, means
            // clear the value. A null value is never a delete.
            string trimmed = value.Trim();
            return trimmed == "-" || trimmed.Equals("delete", StringComparison.OrdinalIgnoreCase);
        }

        internal static bool IsUpgrader(string item)
        {
            return item != null && UpgraderItem.IsMatch(item);
        }

        /// <summary>
        /// Matches the whole name only, for example Upgrader3Weapon or Upgrader12Armor, but not
        /// Upgrader3Weapon2.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex UpgraderItem =
            new System.Text.RegularExpressions.Regex(@"^Upgrader\d+(Weapon|Armor)$");

        /// <summary>A crafting station name resolved through RecipeManager's own lookup.</summary>
        internal string Station(WackyNode node, string key, string rmKey, ImportReport.FileResult result)
        {
            // An absent or null key returns null, so the caller leaves the setting unchanged; a
            // blank value explicitly becomes none.
            string name = node.Str(key);
            if (name == null)
            {
                return null;
            }
            if (name.Trim().Length == 0)
            {
                node.Converted.Add($"{node.Where(key)} -> {rmKey}: none");
                return "none";
            }

            // An unknown station is still copied as written, with a warning, rather than dropped.
            // A known one is rewritten to the name StationRef gives it.
            CraftingStation station = StationRef.Resolve(name);
            if (station == null)
            {
                result.Warnings.Add($"{node.Where(key)}: no crafting station named {name} exists in this game, it was copied as it is");
                node.Converted.Add($"{node.Where(key)} -> {rmKey}");
                return name;
            }
            string canonical = StationRef.NameOf(station);
            node.Converted.Add($"{node.Where(key)} -> {rmKey}: {canonical}");
            return canonical;
        }

        /// <summary>A status effect name, checked against the game and the effects this import creates.</summary>
        internal string Effect(WackyNode node, string key, string rmKey, ImportReport.FileResult result)
        {
            string name = node.Str(key);
            if (name == null)
            {
                return null;
            }
            // Clearing gives None with a capital N, whereas Station and PrefabRef clear with
            // lower-case none.
            if (IsDelete(name) || name.Trim().Length == 0)
            {
                node.Converted.Add(node.Where(key) + " -> " + rmKey + ": None");
                return "None";
            }
            name = name.Trim();
            // CreatedEffects is checked first, because effects written by this import do not exist
            // in the ObjectDB yet. An unknown name is only warned about and still returned.
            if (!CreatedEffects.Contains(name) && !EffectExists(name))
            {
                result.Warnings.Add($"{node.Where(key)}: no status effect named {name} exists in this game");
            }
            node.Converted.Add(node.Where(key) + " -> " + rmKey);
            return name;
        }

        /// <summary>A prefab name, checked against the game and the items this import clones.</summary>
        internal string PrefabRef(WackyNode node, string key, string rmKey, ImportReport.FileResult result, bool exactDelete = false)
        {
            string prefab = node.Str(key);
            if (prefab == null)
            {
                return null;
            }
            // With exactDelete, only the exact lower-case word delete clears the value. A dash is
            // then kept as a prefab name, which the existence check below will warn about.
            if (exactDelete ? prefab == "delete" : IsDelete(prefab))
            {
                node.Converted.Add($"{node.Where(key)} -> {rmKey}: none");
                return "none";
            }
            prefab = prefab.Trim();
            if (prefab.Length == 0)
            {
                // A blank name is marked as read without a Converted line and returns null, so the
                // setting is left unchanged.
                node.Use(key);
                return null;
            }
            if (!ClonedItems.Contains(prefab) && PrefabManager.Instance.GetPrefab(prefab) == null)
            {
                result.Warnings.Add($"{node.Where(key)}: no prefab named {prefab} exists in this game");
            }
            node.Converted.Add($"{node.Where(key)} -> {rmKey}");
            return prefab;
        }

        /// <summary>The item entry edits go into, making one when none has set this prefab's properties yet.</summary>
        internal ItemAddition ItemEntryFor(string prefab, ImportReport.FileResult result)
        {
            // Linear search by prefab across all item entries, whatever their action. Several
            // files editing one prefab therefore share one entry, and the first entry with that
            // prefab is the one used.
            foreach (KeyValuePair<string, ItemAddition> pair in Items)
            {
                if (pair.Value.prefab == prefab)
                {
                    return pair.Value;
                }
            }
            ItemAddition addition = new ItemAddition { action = ItemAction.Modify, prefab = prefab };
            // The key is also checked against already loaded item definitions, so the output does
            // not collide with an item entry that already exists.
            string entryKey = NewKey("item", prefab, ItemUpdater.ItemDefinitions.Keys);
            Items.Add(entryKey, addition);
            result.Targets.Add($"{entryKey} (Modify) in Wacky_Items.yaml");
            return addition;
        }

        /// <summary>True for an item this import clones or that the game already has.</summary>
        internal bool ItemKnown(string prefab)
        {
            // A blank name is never known. Clones are checked first because they exist only once
            // the output files are loaded.
            return !string.IsNullOrEmpty(prefab) && (ClonedItems.Contains(prefab) || RecipeBuilder.ResolveItem(prefab) != null);
        }

        internal static GameObject FindItem(string prefab)
        {
            ItemDrop drop = RecipeBuilder.ResolveItem(prefab);
            return drop != null ? drop.gameObject : null;
        }

        internal static bool EffectExists(string name)
        {
            return FindEffect(name) != null;
        }

        internal static StatusEffect FindEffect(string name)
        {
            // Before the ObjectDB exists this returns null, so EffectExists is false and Effect
            // warns even for real effects.
            if (ObjectDB.instance == null || ObjectDB.instance.m_StatusEffects == null || string.IsNullOrEmpty(name))
            {
                return null;
            }
            return ObjectDB.instance.m_StatusEffects.Find(effect => effect != null && effect.name == name);
        }

        /// <summary>
        /// One WackysDatabase crafting requirement: prefab, amount, upgrade amount and refund, split by ':'.
        /// A prefab that does not exist drops the whole requirement, as WackysDatabase does, so the
        /// import leaves it out as well.
        /// </summary>
        internal Ingrediant RecipeRequirement(string text, string where, ImportReport.FileResult result)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            // Example: "Wood:5:2:false" gives 5 to craft, 2 to upgrade and no refund, while "Wood"
            // alone gives 1, 1 and a refund.
            string[] parts = text.Split(':');
            string prefab = parts[0].Trim();
            if (!ItemKnown(prefab))
            {
                result.Warnings.Add($"{where}: no item named {prefab} exists in this game, WackysDatabase leaves it out too");
                return null;
            }
            // A part that is not a whole number falls back to 1 with a warning, via ParseInt.
            int amount = parts.Length > 1 ? ParseInt(parts[1], 1, where, result) : 1;
            int upgradeAmount = parts.Length > 2 ? ParseInt(parts[2], 1, where, result) : 1;
            // The refund flag is only read from a requirement of exactly four parts.
            bool refund = true;
            if (parts.Length == 4)
            {
                if (!bool.TryParse(parts[3].Trim(), out refund))
                {
                    result.Warnings.Add($"{where}: '{parts[3]}' is not true or false, using true");
                    refund = true;
                }
            }
            else if (parts.Length > 4 && parts[3].Trim().Equals("false", StringComparison.OrdinalIgnoreCase))
            {
                result.Warnings.Add($"{where} says not to refund {prefab}, but WackysDatabase ignores that when a requirement has more than four parts and refunds it, so the import does too");
            }
            return new Ingrediant
            {
                prefab = prefab,
                craftCost = (short)amount,
                upgraderResource = IsUpgrader(prefab) ? true : null,
                upgradeCost = (short)upgradeAmount,
                recover = refund,
            };
        }

        internal static int ParseInt(string text, int fallback, string where, ImportReport.FileResult result)
        {
            // Uses the invariant culture and integer style only, so "2.5" or "1,000" fail and give
            // the fallback.
            if (int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
            {
                return value;
            }
            result.Warnings.Add($"{where}: '{text}' is not a whole number, using {fallback}");
            return fallback;
        }

        /// <summary>An icon file, looked up in WackysDatabase's Icons folders and queued for copying.</summary>
        internal void QueueIcon(WackyNode node, string key, string prefab, ImportReport.FileResult result)
        {
            string icon = node.Str(key);
            if (icon == null)
            {
                return;
            }
            // A clearing value cannot be expressed, so the key is reported as dropped with this
            // reason rather than as unread.
            if (IsDelete(icon))
            {
                node.Drop(key, "RecipeManager cannot take an icon away, only replace it");
                return;
            }
            string found = FindIcon(icon);
            if (found == null)
            {
                result.Warnings.Add($"{node.Where(key)}: the icon {icon} was not found in WackysDatabase's Icons folder, it was not copied");
                return;
            }
            // Only the copy is queued here; Write performs it, so a missing Output folder does not
            // matter at this point.
            icons.Add((found, prefab));
            node.Converted.Add($"{node.Where(key)} -> Textures/{prefab}/icon.png");
        }

        private string FindIcon(string icon)
        {
            // The import's own root is searched first; the first folder holding the file wins.
            string[] candidates = { Path.Combine(Root, "Icons"), Path.Combine(Paths.ConfigPath, "wackysDatabase", "Icons") };
            foreach (string directory in candidates)
            {
                string candidate = Path.Combine(directory, icon);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
            return null;
        }

        /// <summary>
        /// True when a value is what the game already has, which is the difference between a setting
        /// and a copy of the game's own file with one thing changed.
        /// </summary>
        internal bool SameAsGame(object target, string key, object value)
        {
            // False also for maps and lists, which have no single value to compare. A false answer
            // means the caller keeps the value as a setting.
            if (WackyDBLoaded || target == null || value == null)
            {
                return false;
            }
            if (value is IDictionary<object, object> || value is IList<object>)
            {
                return false;
            }
            // Matches the key with or without the m_ prefix, ignoring case. Example: key weight
            // finds a field named m_weight.
            FieldInfo field = FindField(target.GetType(), key) ?? FindField(target.GetType(), "m_" + key);
            if (field == null)
            {
                return false;
            }
            object current = field.GetValue(target);
            string text = Convert.ToString(value, CultureInfo.InvariantCulture).Trim();

            switch (current)
            {
                case bool b:
                    return bool.TryParse(text, out bool flag) && flag == b;
                case int i:
                    // An int field also matches text such as 5.0, because the text is parsed as a
                    // float first.
                    return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float number)
                        && Math.Abs(number - i) < 0.0001f;
                case float f:
                    // A comma is read as the decimal point, so for a float field of 1.5, the text
                    // "1,5" counts as the same.
                    return float.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed)
                        && Math.Abs(parsed - f) < 0.0001f;
                case string s:
                    return s == text;
                case Enum e:
                    return EnumMatches(e, text);
                case UnityEngine.Object unity:
                    return unity.name == text;
            }
            // A field that is currently null matches an empty or clearing value. Any other field
            // type never matches.
            return current == null && (text.Length == 0 || IsDelete(text));
        }

        private static bool EnumMatches(Enum current, string text)
        {
            try
            {
                // Enum.Parse also accepts numeric text, so "1" matches the member whose value is
                // 1. Text that is not a member throws ArgumentException and gives false.
                return Equals(Enum.Parse(current.GetType(), text, ignoreCase: true), current);
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        private static FieldInfo FindField(Type type, string name)
        {
            // Type.GetFields with these flags returns public inherited fields but not private
            // fields declared on base classes, so those are never found.
            return type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(field => string.Equals(field.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        internal static string ReasonFor(Dictionary<string, string> reasons, string key)
        {
            // Looks up the reason for a dropped key in three steps: the full key, then its last
            // dotted part, then the part before the first dot or bracket. Example:
            // Requirements[0].amount tries the full key, then amount, then Requirements. With no
            // match it answers NoEquivalent.
            if (reasons.TryGetValue(key, out string reason))
            {
                return reason;
            }
            // Fall back to the last part of the key, then to the key it is nested under.
            string name = key.Substring(key.LastIndexOf('.') + 1);
            if (reasons.TryGetValue(name, out reason))
            {
                return reason;
            }
            string parent = key.Split('.', '[')[0];
            if (reasons.TryGetValue(parent, out reason))
            {
                return reason;
            }
            return NoEquivalent;
        }

        private void Write()
        {
            // The report is written even when every dictionary is empty, so a run always leaves
            // ImportReport.txt behind.
            Directory.CreateDirectory(Output);
            string header = $"# Converted from WackysDatabase by RM_Import_WackyDB on {DateTime.Now:yyyy-MM-dd}.\n" +
                            "# ImportReport.txt, next to this file, lists what each WackysDatabase file became and what could not be carried across.\n" +
                            "# This folder is not loaded. Move this file into BepInEx/config/RecipeManager when it looks right.\n";

            WriteFile("Wacky_Recipes.yaml", Recipes.Count, header, () => ValConfig.yamlserializer.Serialize(new RecipeModificationCollection { RecipeModifications = Recipes }));
            WriteFile("Wacky_Items.yaml", Items.Count, header, () => ValConfig.yamlserializer.Serialize(new ItemAdditionCollection { ItemAdditions = Items }));
            WriteFile("Wacky_Pieces.yaml", Pieces.Count, header, () => ValConfig.yamlserializer.Serialize(new PieceModificationCollection { PieceModifications = Pieces }));
            WriteFile("Wacky_Conversions.yaml", Conversions.Count, header, () => ValConfig.yamlserializer.Serialize(new ConversionModificationCollection { ConversionModifications = Conversions }));
            WriteFile("Wacky_StatusEffects.yaml", StatusEffects.Count, header, () => ValConfig.yamlserializer.Serialize(new StatusEffectCollection { statusEffects = StatusEffects }));

            foreach ((string source, string prefab) in icons)
            {
                try
                {
                    string directory = Path.Combine(Output, "Textures", prefab);
                    Directory.CreateDirectory(directory);
                    // Overwrites any icon left from an earlier run. A failure is noted in the
                    // report and does not stop the other copies.
                    File.Copy(source, Path.Combine(directory, "icon.png"), true);
                }
                catch (Exception e)
                {
                    Report.General.Add($"The icon for {prefab} could not be copied: {e.Message}");
                }
            }
            if (icons.Count > 0)
            {
                Report.General.Add($"{icons.Count} icon(s) copied into Textures. Move that folder's contents into BepInEx/config/RecipeManager/Textures along with the files.");
            }

            File.WriteAllText(Path.Combine(Output, "ImportReport.txt"), Report.Render());
        }

        /// <summary>
        /// The body is a lambda, so serialization runs only for a file that has entries. Zero
        /// entries deletes a stale file from an earlier run instead.
        /// </summary>
        private void WriteFile(string name, int entries, string header, System.Func<string> body)
        {
            string path = Path.Combine(Output, name);
            if (entries == 0)
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                return;
            }
            File.WriteAllText(path, header + "\n" + body());
        }
    }
}
