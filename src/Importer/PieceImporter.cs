/*
 * Turns one WackysDatabase piece file into a PieceModification stored in ctx.Pieces, plus entries
 * in ctx.Conversions for any smelter, cooking, fermenter or incinerator block. Import runs the
 * whole pass. It parses the file, uses clonePrefabName to choose Add or Modify, fills the piece
 * fields, and hands the build tab, tool, component blocks and station blocks to helpers. It then
 * may turn the entry into a Disable and stores it under a new key. Every helper shares the same
 * WackyNode and FileResult: it records each key it reads through Converted, Use or Drop, and adds
 * warnings for names the game does not know. ImportReport.Collect runs last, once every key has
 * been read, and reports whatever keys are left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;
using Logger = Jotunn.Logger;
using RecipeManager.Common.DataObjects;
using PieceAction = RecipeManager.Common.DataObjects.PieceAction;
using ConversionAction = RecipeManager.Common.DataObjects.ConversionAction;

namespace RecipeManager.Importer;

// Turns a WackysDatabase piece file into RecipeManager piece and conversion entries.
internal static class PieceImporter
{
    // Fields RecipeManager does not carry over, with the reason the report gives for each.
    private static readonly Dictionary<string, string> Reasons = new()
    {
        ["repairPiece"] = WackyImporter.NoEquivalent,
        ["wearNTearData.minToolTier"] = NeverApplied,
        ["wearNTearData.snowDamageImmune"] = NeverApplied,
        ["wearNTearData.outsideRequiredBiomeDamage"] = NeverApplied,
        ["craftingStationData.cStationCustomIcon"] = Displays,
        ["craftingStationData.useAnimation"] = "changing how a station is used can leave players stuck in its animation",
        ["craftingStationData.upgrader"] = "turning a station into a Forge of Potential is not part of RecipeManager",
        ["comfort.comfortObjectName"] = WackyImporter.NoEquivalent,
        ["material"] = Displays,
        ["damagedMaterial"] = Displays,
        ["sizeMultiplier"] = Displays,
        ["smelterData.addOreAnimationLength"] = Displays,
        ["smelterData.addOreTooltip"] = Displays,
        ["smelterData.emptyOreTooltip"] = Displays,
        ["cookingStationData.addItemTooltip"] = Displays
    };

    // The keys of a wearNTearData damageModifiers block and the damage type each one sets.
    private static readonly (string Key, HitData.DamageType Type)[] WearDamageKeys =
    {
        ("m_blunt", HitData.DamageType.Blunt),
        ("m_slash", HitData.DamageType.Slash),
        ("m_pierce", HitData.DamageType.Pierce),
        ("m_chop", HitData.DamageType.Chop),
        ("m_pickaxe", HitData.DamageType.Pickaxe),
        ("m_fire", HitData.DamageType.Fire),
        ("m_frost", HitData.DamageType.Frost),
        ("m_lightning", HitData.DamageType.Lightning),
        ("m_poison", HitData.DamageType.Poison),
        ("m_spirit", HitData.DamageType.Spirit),
        ("m_nonPlayer", HitData.DamageType.NonPlayer)
    };

    /// <summary>
    /// Reason texts that the Reasons table uses. They are consts, so the static initializer above
    /// can use them even though they are declared after it.
    /// </summary>
    private const string NeverApplied = "WackysDatabase reads this but never applies it";
    private const string Displays = WackyImporter.Visual;
    /// <summary>
    /// The drop reason Part and the station extension branch give when the piece's prefab lacks the
    /// component a block would change.
    /// </summary>
    private const string NewPart = "giving a piece a part it does not have is not part of RecipeManager, only changing the parts it has";

    /// <summary>
    /// The report entry is added before anything else, so a file that fails to parse or has no name
    /// still shows up in the report.
    /// </summary>
    internal static void Import(WackyImporter ctx, WackyFile file)
    {
        ImportReport.FileResult result = ctx.Report.Add(file);
        // A null node ends the import with no piece or conversion entry written.
        WackyNode raw = ctx.Parse(file, result);
        if (raw == null) return;

        string name = raw.Str("name");
        // Without a name there is no prefab to point at, so the file is marked skipped and nothing
        // is written.
        if (string.IsNullOrEmpty(name)) { result.Skipped = "it has no name"; return; }
        raw.Converted.Add($"name -> prefab: {name}");

        // clonePrefabName makes this a new piece copied from another one.
        string clonedFrom = raw.Str("clonePrefabName");
        // For a clone, the lookup uses the source piece, because the new name is not yet a prefab.
        // prefab and current therefore describe the source piece, and later checks on its
        // components and the final SameAsGame comparison use that source.
        bool add = !string.IsNullOrEmpty(clonedFrom);
        GameObject prefab = PrefabManager.Instance.GetPrefab(add ? clonedFrom : name);
        Piece current = prefab != null ? prefab.GetComponent<Piece>() : null;
        if (add)
        {
            raw.Converted.Add($"clonePrefabName -> action: Add, clonedFrom: {clonedFrom}");
            if (current == null)
                result.Warnings.Add($"no piece named {clonedFrom} exists in this game to copy");
            // This clash check only runs when WackysDatabase is not loaded. It only adds a
            // warning, and the Add entry is still written.
            if (!ctx.WackyDBLoaded && PrefabManager.Instance.GetPrefab(name) != null)
                result.Warnings.Add($"a prefab named {name} already exists, so RecipeManager will not add another one. Use a new name, or change it as a Modify instead");
        }
        else if (current == null)
        {
            // A Modify of an unknown piece only gives a warning. The entry is still written, and
            // the helpers below cannot check its components because prefab is null.
            result.Warnings.Add($"no piece named {name} exists in this game, the entry was written anyway");
        }

        // Each reader leaves its member null when the key is absent. OnlySwitchesOff and the
        // Disable check below depend on unset members staying null.
        PieceModification mod = new()
        {
            action = add ? PieceAction.Add : PieceAction.Modify,
            prefab = name,
            clonedFrom = add ? clonedFrom : null,
            PieceName = raw.Str("m_name", "pieceName"),
            PieceDescription = raw.Str("m_description", "pieceDescription"),
            RequiredToPlaceCraftingStation = ctx.Station(raw, "craftingStation", "requiredToPlaceCraftingStation", result),
            GroundPlacement = raw.Bool("groundPiece", "groundPlacement"),
            AllowedInDungeon = raw.Bool("allowedInDungeons", "allowedInDungeon"),
            CanBeDeconstructed = raw.Bool("canBeRemoved", "canBeDeconstructed"),
            SpaceRequired = raw.Float("spaceRequirement", "spaceRequired"),
            IsUpgradeForStation = raw.Bool("isUpgrade", "isUpgradeForStation"),
            requirements = Requirements(ctx, raw, result),
            groundOnly = raw.Bool("ground", "groundOnly"),
            waterPiece = raw.Bool("waterPiece", "waterPiece"),
            noInWater = raw.Bool("noInWater", "noInWater"),
            notOnFloor = raw.Bool("notOnFloor", "notOnFloor"),
            notOnWood = raw.Bool("notOnWood", "notOnWood"),
            onlyInTeleportArea = raw.Bool("onlyinTeleportArea", "onlyInTeleportArea"),
            allowedInDeepSnow = raw.Bool("allowedInDeepSnow", "allowedInDeepSnow"),
            requireDeepSnow = raw.Bool("requireDeepSnow", "requireDeepSnow"),
            canRockJade = raw.Bool("canRockJade", "canRockJade"),
            blockingPieces = BlockingPieces(ctx, raw, result)
        };
        // A new piece without an m_name is named after its id, as WackysDatabase does.
        if (add && mod.PieceName == null)
        {
            // For example, a clone named piece_mywall with no m_name gets PieceName
            // "piece_mywall".
            mod.PieceName = name;
            result.Warnings.Add($"it sets no m_name, so like WackysDatabase the new piece is called {name}");
        }
        // The comfort block is optional, and each of its two values is read only if the block
        // exists.
        WackyNode comfort = raw.Child("comfort");
        if (comfort != null)
        {
            mod.ComfortAmount = comfort.Int("comfort", "comfortAmount");
            mod.ComfortGroup = comfort.Enum<Piece.ComfortGroup>("comfortGroup", "comfortGroup");
        }

        // Category sets usage and PieceCategory. Tool then sets pieceTable. Tool checks only
        // whether piecehammerCategory is present in the node, not what Category made of it.
        Category(raw, mod, result);
        Tool(raw, mod, prefab, add, name, result);
        // Only above 1. A value of one means the same as leaving it out.
        float? minStationLevel = raw.Peek("minStationLevel");
        if (minStationLevel.HasValue && minStationLevel.Value > 1f)
            mod.minStationLevel = raw.Int("minStationLevel", "minStationLevel");
        else
            raw.Use("minStationLevel", "1 or less, the game's own");
        // Only a true value counts. A false or missing disabled leaves EnablePiece null, so the
        // piece's own state is kept.
        if (raw.Bool("disabled") == true) { mod.EnablePiece = false; raw.Converted.Add("disabled -> enablePiece: false"); }
        // RecipeManager has no admin-only setting, so a true adminonly is reported as dropped.
        if (string.Equals(raw.Raw("adminonly")?.ToString().Trim(), "true", StringComparison.OrdinalIgnoreCase))
            raw.Drop("adminonly", $"RecipeManager cannot make a piece buildable by admins only, it stays buildable for everyone");
        else
            raw.Use("adminonly");

        ctx.QueueIcon(raw, "customIcon", name, result);
        // Parts and Conversions run after the main fields. Parts checks components on prefab,
        // which for a clone is the source piece.
        Parts(ctx, raw, mod, prefab, result);
        Conversions(ctx, raw, name, result);

        // A Modify that does nothing but switch the piece off is written as a Disable.
        if (mod.action == PieceAction.Modify && mod.EnablePiece == false && OnlySwitchesOff(mod))
        {
            mod.action = PieceAction.Disable;
            mod.EnablePiece = null;
        }
        // Collect receives two callbacks. One looks up a key's drop reason in Reasons. The other
        // compares a value with the current piece through SameAsGame.
        ImportReport.Collect(result, raw, key => WackyImporter.ReasonFor(Reasons, key), (key, value) => ctx.SameAsGame(current, key, value));
        // The key is built from "piece" and the name, and NewKey is given the keys already in
        // PieceUpdater.PiecesToModify.
        string key = ctx.NewKey("piece", name, PieceUpdater.PiecesToModify.Keys);
        ctx.Pieces.Add(key, mod);
        result.Targets.Add($"{key} ({mod.action}) in Wacky_Pieces.yaml");
    }

    /// <summary>
    /// Uses reflection over every public property of PieceModification. Any non-null one other than
    /// action, prefab and EnablePiece means the entry does more than switch the piece off.
    /// </summary>
    private static bool OnlySwitchesOff(PieceModification mod)
    {
        foreach (PropertyInfo property in typeof(PieceModification).GetProperties())
        {
            if (property.Name is "action" or "prefab" or "EnablePiece") continue;
            if (property.GetValue(mod) != null) return false;
        }
        return true;
    }

    // usage is a Piece.UsageTagFlags. piecehammerCategory becomes a game build tab, a usage flag, or a build tab of its own. PieceCategory.Max and the game's 'All' are not tabs.
    private static void Category(WackyNode node, PieceModification mod, ImportReport.FileResult result)
    {
        // usage is read first, and each branch below sets usage only when it is still empty. An
        // explicit usage therefore wins over one taken from the category.
        mod.usage = node.Enum<Piece.UsageTagFlags>("usage", "usage");
        string text = node.Str("piecehammerCategory")?.Trim();
        if (string.IsNullOrEmpty(text)) return;
        // Enum.TryParse also accepts plain numbers, so IsDefined rejects a number that names no
        // tab. For example, "999" parses but is not a tab. Max and All parse but are excluded.
        // Matching ignores case, so "misc" is accepted.
        bool gameTab = Enum.TryParse(text, true, out Piece.PieceCategory tab) && Enum.IsDefined(typeof(Piece.PieceCategory), tab) && tab != Piece.PieceCategory.Max && tab != Piece.PieceCategory.All;
        if (gameTab) mod.PieceCategory = tab.ToString();
        // The same text is also tried as a usage flag. IsDefined rejects numbers and comma-joined
        // combinations that equal no single flag.
        if (Enum.TryParse(text, true, out Piece.UsageTagFlags flag) && Enum.IsDefined(typeof(Piece.UsageTagFlags), flag))
        {
            if (!mod.usage.HasValue) mod.usage = flag;
            node.Converted.Add($"piecehammerCategory -> usage: {flag}{(gameTab ? $", pieceCategory: {tab}" : string.Empty)}");
        }
        else if (tab is Piece.PieceCategory.BuildingWorkbench or Piece.PieceCategory.BuildingStonecutter)
        {
            // Both building tabs are Building usage.
            if (!mod.usage.HasValue) mod.usage = Piece.UsageTagFlags.Building;
            node.Converted.Add($"piecehammerCategory -> usage: Building, pieceCategory: {tab}");
        }
        else if (gameTab)
        {
            node.Converted.Add($"piecehammerCategory -> pieceCategory: {tab}");
        }
        else
        {
            // A custom build tab: usage is left to the modder here and the report says so.
            mod.PieceCategory = text;
            node.Converted.Add($"piecehammerCategory -> pieceCategory: {text}, a build tab of its own");
            // The warning appears only when no usage was given. An explicit usage already covers
            // the tags.
            if (!mod.usage.HasValue) result.Warnings.Add($"WackysDatabase also takes {text} pieces off the game's own build menu tags. RecipeManager leaves their tags alone, set usage to change them");
        }
    }

    // The tool a piece is built with.
    private static void Tool(WackyNode node, PieceModification mod, GameObject prefab, bool add, string pieceName, ImportReport.FileResult result)
    {
        // The two early returns differ by action. A Modify with no tool is left where it is, while
        // a new piece must have a tool.
        string text = node.Str("piecehammer")?.Trim();
        if (string.IsNullOrEmpty(text))
        {
            if (add)
            {
                mod.pieceTable = "Hammer";
                result.Warnings.Add("it names no piecehammer, so like WackysDatabase the new piece is built with the Hammer");
            }
            return;
        }
        (PieceTable table, string name) = FindTable(text);
        if (table == null)
        {
            // A new piece still needs a tool, so it gets the hammer.
            if (add)
            {
                mod.pieceTable = "Hammer";
                result.Warnings.Add($"piecehammer: no tool or build table named {text} was found, so like WackysDatabase the new piece is built with the Hammer");
            }
            else
            {
                node.Drop("piecehammer", $"no tool or build table named {text} was found, so the piece stays where it is");
            }
            return;
        }
        // A new piece is not yet in any table, so the found tool is always written with no move
        // checks.
        if (add)
        {
            mod.pieceTable = name;
            node.Converted.Add($"piecehammer -> pieceTable: {name}");
            return;
        }
        // Already in this tool is the one case with nothing to write.
        if (prefab != null && table.m_pieces.Contains(prefab))
        {
            node.Converted.Add($"piecehammer: {text}, already built with it");
            return;
        }
        // A piece is only moved when its entry also gives the tab it goes to.
        if (!node.Has("piecehammerCategory"))
        {
            node.Use("piecehammer", $"not moved, WackysDatabase only moves a piece to the {text} when piecehammerCategory is set too");
            return;
        }
        mod.pieceTable = name;
        node.Converted.Add($"piecehammer -> pieceTable: {name}, moving {pieceName} to it");
        // For the Hoe and the Cultivator, WackysDatabase keeps the piece in its other tools as well.
        if (string.Equals(name, "Hoe", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "Cultivator", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "_CultivatorPieceTable", StringComparison.OrdinalIgnoreCase))
            result.Warnings.Add($"WackysDatabase adds {pieceName} to the {name} and leaves it in its other tools, RecipeManager moves it, so it is only built with the {name}");
    }

    // A real item first, because every tool is an item, then any loaded PieceTable by name.
    private static (PieceTable Table, string TableName) FindTable(string tool)
    {
        // ObjectDB.instance is null until the game's item database exists. In that case only
        // FindItem and the PieceTable scan below can match.
        GameObject item = WackyImporter.FindItem(tool);
        if (item == null && ObjectDB.instance != null)
            item = ObjectDB.instance.m_items.FirstOrDefault(i => i != null && string.Equals(i.name, tool, StringComparison.OrdinalIgnoreCase));
        // An item without an ItemDrop or build pieces gives no table, and the search falls through
        // to the PieceTable scan.
        PieceTable table = item != null ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
        // The item's own name is returned. For example, "hammer" matching an item named Hammer
        // through the ObjectDB scan yields pieceTable "Hammer".
        if (table != null) return (table, item.name);
        // Resources.FindObjectsOfTypeAll also returns loaded objects that are not in a scene. The
        // match returns the table's own name, such as "_CultivatorPieceTable".
        table = Resources.FindObjectsOfTypeAll<PieceTable>().FirstOrDefault(t => t != null && string.Equals(t.name, tool, StringComparison.OrdinalIgnoreCase));
        return (table, table != null ? table.name : null);
    }

    /// <summary>
    /// A missing key returns null, which leaves the setting unset. A present list always returns a
    /// list, so a list whose names are all unknown comes back empty.
    /// </summary>
    private static List<string> BlockingPieces(WackyImporter ctx, WackyNode node, ImportReport.FileResult result)
    {
        List<string> names = node.StrList("blockingPieces");
        if (names == null) return null;
        List<string> found = new();
        foreach (string name in names)
        {
            string trimmed = name?.Trim();
            if (string.IsNullOrEmpty(trimmed)) continue;
            GameObject prefab = PrefabManager.Instance.GetPrefab(trimmed);
            // A name counts only if it is a prefab that carries a Piece component. Items and other
            // objects are left out with a warning.
            if (prefab == null || prefab.GetComponent<Piece>() == null) { result.Warnings.Add($"blockingPieces: no piece named {trimmed} exists in this game, it was left out"); continue; }
            found.Add(trimmed);
        }
        node.Converted.Add($"blockingPieces -> blockingPieces");
        return found;
    }

    // One to one. A "delete" entry makes the piece free, and if no entry is usable the piece keeps the game's cost.
    private static List<SimpleRequirement> Requirements(WackyImporter ctx, WackyNode node, ImportReport.FileResult result)
    {
        // A null list leaves the game's cost alone. An empty list returned by the delete case
        // below makes the piece free.
        List<string> build = node.StrList("build");
        if (build == null) return null;
        // A delete anywhere in the list wins over all the other entries.
        if (build.Any(entry => entry != null && string.Equals(entry.Trim(), "delete", StringComparison.OrdinalIgnoreCase)))
        {
            node.Converted.Add("build: delete -> requirements: [] (free)");
            return new List<SimpleRequirement>();
        }
        List<SimpleRequirement> requirements = new();
        for (int i = 0; i < build.Count; i++)
        {
            string entry = build[i];
            if (string.IsNullOrWhiteSpace(entry)) continue;
            string where = $"build[{i}]";
            // Entries have the form prefab:amount, then an unread third field, then an optional
            // recover flag. For example, "Wood:5:0:false" gives Wood ×5 with no recovery, and
            // "Stone:3" gives Stone ×3 with recovery.
            string[] parts = entry.Split(':');
            string prefab = parts[0].Trim();
            if (parts.Length < 2) { result.Warnings.Add($"{where}: '{entry}' has no amount, it was left out"); continue; }
            if (!ctx.ItemKnown(prefab)) { result.Warnings.Add($"{where}: no item named {prefab} exists in this game, it was left out"); continue; }
            // Recovery defaults to true when the fourth field is missing. When it is present, only
            // "true" in any case turns recovery on.
            bool recover = parts.Length < 4 || string.Equals(parts[3].Trim(), "true", StringComparison.OrdinalIgnoreCase);
            // ParseInt is passed 1 as its fallback along with the entry's position, so its
            // warnings can point at build[i].
            requirements.Add(new SimpleRequirement { Prefab = prefab, amount = WackyImporter.ParseInt(parts[1], 1, where, result), recover = recover });
        }
        // If every entry was left out, null is returned rather than an empty list, so the piece
        // keeps its cost instead of becoming free.
        if (requirements.Count == 0) { node.Use("build", "no usable requirements, the piece keeps its cost"); return null; }
        node.Converted.Add($"build -> requirements ({requirements.Count})");
        return requirements;
    }

    // Each block only applies to a piece that actually has the component, because RecipeManager never gives a piece a part it does not have.
    private static void Parts(WackyImporter ctx, WackyNode node, PieceModification mod, GameObject prefab, ImportReport.FileResult result)
    {
        // Each Part call returns null when its block is missing or the prefab lacks that
        // component. Only blocks that pass get a settings object.
        WackyNode wear = Part<WearNTear>(node, "wearNTearData", prefab);
        if (wear != null)
        {
            mod.wearNTear = new WearNTearSettings
            {
                health = wear.Float("health", "wearNTear.health"),
                noRoofWear = wear.Bool("noRoofWear", "wearNTear.noRoofWear"),
                noSupportWear = wear.Bool("noSupportWear", "wearNTear.noSupportWear"),
                supports = wear.Bool("supports", "wearNTear.supports"),
                triggerPrivateArea = wear.Bool("triggerPrivateArea", "wearNTear.triggerPrivateArea"),
                materialType = wear.Enum<WearNTear.MaterialType>("materialType", "wearNTear.materialType"),
                burnable = wear.Bool("burnable", "wearNTear.burnable"),
                resistances = WearResistances(wear, prefab, ctx.WackyDBLoaded)
            };
        }
        WackyNode station = Part<CraftingStation>(node, "craftingStationData", prefab);
        if (station != null)
        {
            mod.station = new CraftingStationSettings
            {
                discoveryRange = station.Float("discoveryRange", "station.discoveryRange"),
                buildRange = station.Float("buildRange", "station.buildRange"),
                craftRequiresRoof = station.Bool("craftRequiresRoof", "station.craftRequiresRoof"),
                craftRequiresFire = station.Bool("craftRequiresFire", "station.craftRequiresFire"),
                showBasicRecipes = station.Bool("showBasicRecipes", "station.showBasicRecipes"),
                useDistance = station.Float("useDistance", "station.useDistance")
            };
        }
        // cSExtensionData and cSExtensionDataList both become the one stationExtension, and only the first entry is kept. A piece that is not a StationExtension drops both.
        List<WackyNode> extensions = new();
        // A null prefab falls through to the else branch, so with an unknown piece both extension
        // blocks are read unchecked.
        if (prefab != null && prefab.GetComponent<StationExtension>() == null)
        {
            node.Drop("cSExtensionData", NewPart);
            node.Drop("cSExtensionDataList", NewPart);
        }
        else
        {
            WackyNode single = node.Child("cSExtensionData");
            if (single != null) extensions.Add(single);
            // A single block comes before the list entries. extensions[0] is therefore
            // cSExtensionData whenever both keys are set.
            extensions.AddRange(node.ChildList("cSExtensionDataList") ?? new List<WackyNode>());
        }
        if (extensions.Count > 0)
        {
            WackyNode ext = extensions[0];
            mod.stationExtension = new StationExtensionSettings
            {
                station = ctx.Station(ext, "MainCraftingStationName", "stationExtension.station", result),
                maxStationDistance = ext.Float("maxStationDistance", "stationExtension.maxStationDistance"),
                continuousConnection = ext.Bool("continousConnection", "stationExtension.continuousConnection"),
                stack = ext.Bool("stack", "stationExtension.stack")
            };
            // A station that ctx.Station returns as "none" is stored as null, leaving the
            // extension's station unset.
            if (mod.stationExtension.station == "none") mod.stationExtension.station = null;
            // Every key of each extra entry is dropped with the same reason. The key list is
            // copied before any Drop call runs on that entry.
            for (int i = 1; i < extensions.Count; i++)
                foreach (string key in extensions[i].Keys().ToList())
                    extensions[i].Drop(key, "a piece can only upgrade one station in RecipeManager, the first one is used");
        }
        // contData maps to container settings only when the prefab has a Container component.
        WackyNode container = Part<Container>(node, "contData", prefab);
        if (container != null)
        {
            mod.container = new ContainerSettings
            {
                width = container.Int("Width", "container.width"),
                height = container.Int("Height", "container.height"),
                checkWard = container.Bool("CheckWard", "container.checkWard"),
                autoDestroyIfEmpty = container.Bool("AutoDestoryIfEmpty", "container.autoDestroyIfEmpty")
            };
        }
        WackyNode fire = Part<Fireplace>(node, "fireplaceData", prefab);
        if (fire != null)
        {
            mod.fireplace = new FireplaceSettings
            {
                startFuel = fire.Float("StartFuel", "fireplace.startFuel"),
                maxFuel = fire.Float("MaxFuel", "fireplace.maxFuel"),
                secPerFuel = fire.Float("SecPerFuel", "fireplace.secPerFuel"),
                infiniteFuel = fire.Bool("InfiniteFuel", "fireplace.infiniteFuel"),
                fuelItem = fire.Str("FuelType", "fireplace.fuelItem"),
                igniteInterval = fire.Float("IgniteInterval", "fireplace.igniteInterval"),
                igniteChance = fire.Float("IgniteChance", "fireplace.igniteChance"),
                igniteSpread = fire.Int("IgniteSpread", "fireplace.igniteSpread")
            };
            // An unknown fuel item only raises a warning. The name is still written.
            CheckItem(ctx, mod.fireplace.fuelItem, "fireplaceData.FuelType", result);
        }
    }

    /// <summary>
    /// A missing key returns null without reading anything. A null prefab skips the component
    /// check, so the block is read as given.
    /// </summary>
    private static WackyNode Part<T>(WackyNode node, string key, GameObject prefab) where T : Component
    {
        if (!node.Has(key)) return null;
        // The whole block is dropped under one key, so its inner keys are reported with that
        // reason.
        if (prefab != null && prefab.GetComponent<T>() == null) { node.Drop(key, NewPart); return null; }
        return node.Child(key);
    }

    // Every damage type is written, Normal where the block lists none. The block is left out when it would change nothing on the piece and WackysDatabase is not loaded.
    private static List<DamageResistance> WearResistances(WackyNode wear, GameObject prefab, bool wackyDBLoaded)
    {
        // When there is no damageModifiers block, mods is null and all eleven types come out
        // Normal.
        WackyNode mods = wear.Child("damageModifiers");
        List<DamageResistance> resistances = new();
        foreach ((string key, HitData.DamageType type) in WearDamageKeys)
            resistances.Add(new DamageResistance { type = type, modifier = mods?.Enum<HitData.DamageModifier>(key) ?? HitData.DamageModifier.Normal });
        WearNTear current = prefab != null ? prefab.GetComponent<WearNTear>() : null;
        // The comparison checks each damage type against the piece's current modifier. For
        // example, a block that sets only m_fire Resistant on a piece that already resists fire,
        // with every other type Normal, matches and returns null. When WackysDatabase is loaded,
        // the list is always written.
        if (current != null && !wackyDBLoaded && resistances.All(r => current.m_damages.GetModifier(r.type) == r.modifier))
        {
            wear.Converted.Add($"{wear.Name}.damageModifiers: the same as the piece already has");
            return null;
        }
        wear.Converted.Add($"{wear.Name}.damageModifiers -> wearNTear.resistances, every damage type, Normal where it lists none");
        return resistances;
    }

    // Each station block becomes a Modify with its settings, plus Add and Remove entries for its conversion lists.
    private static void Conversions(WackyImporter ctx, WackyNode node, string prefab, ImportReport.FileResult result)
    {
        // The smelter's fuel item is read from the name inside a nested fuelItem block, not from a
        // plain string.
        WackyNode smelter = node.Child("smelterData");
        if (smelter != null)
        {
            ConversionModification setting = new()
            {
                action = ConversionAction.Modify, prefab = prefab,
                fuelItem = smelter.Child("fuelItem")?.Str("name", "fuelItem"),
                maxOres = smelter.Int("maxOre", "maxOres"),
                maxFuel = smelter.Int("maxFuel", "maxFuel"),
                fuelPerProduct = smelter.Int("fuelPerProduct", "fuelPerProduct"),
                conversionTime = smelter.Float("secPerProduct", "conversionTime"),
                spawnStack = smelter.Bool("spawnStack", "spawnStack"),
                requiresRoof = smelter.Bool("requiresRoof", "requiresRoof")
            };
            CheckItem(ctx, setting.fuelItem, "smelterData.fuelItem", result);
            // Smelter conversions carry neither an amount nor a cook time, so both readers are
            // null.
            AddStation(ctx, prefab, setting, Lists(ctx, smelter, "smelterConversion", null, cookTime: null, result), result);
        }
        WackyNode cooking = node.Child("cookingStationData");
        if (cooking != null)
        {
            ConversionModification setting = new()
            {
                action = ConversionAction.Modify, prefab = prefab,
                fuelItem = cooking.Str("fuelItem", "fuelItem"),
                overCookedItem = cooking.Str("overcookedItem", "overCookedItem"),
                maxFuel = cooking.Int("maxFuel", "maxFuel"),
                secPerFuel = cooking.Float("secPerFuel", "secPerFuel"),
                requiresFire = cooking.Bool("requireFire", "requiresFire")
            };
            CheckItem(ctx, setting.fuelItem, "cookingStationData.fuelItem", result);
            CheckItem(ctx, setting.overCookedItem, "cookingStationData.overcookedItem", result);
            // Cooking entries without a CookTime get 10 seconds.
            AddStation(ctx, prefab, setting, Lists(ctx, cooking, "cookConversion", null, entry => entry.Float("CookTime") ?? 10f, result), result);
        }
        WackyNode ferm = node.Child("fermStationData");
        if (ferm != null)
        {
            ConversionModification setting = new()
            {
                action = ConversionAction.Modify, prefab = prefab,
                conversionTime = ferm.Float("fermDuration", "conversionTime")
            };
            // Fermenter entries take their amount from Amount and have no cook time.
            AddStation(ctx, prefab, setting, Lists(ctx, ferm, "fermConversion", entry => entry.Int("Amount"), cookTime: null, result), result);
        }
        WackyNode incinerator = node.Child("incineratorData");
        if (incinerator != null)
        {
            ConversionModification setting = new()
            {
                action = ConversionAction.Modify, prefab = prefab,
                defaultResult = incinerator.Str("defaultDrop", "defaultResult"),
                defaultCost = incinerator.Int("defaultCostPerDrop", "defaultCost"),
                incineratorConversions = IncineratorConversions(ctx, incinerator, result)
            };
            CheckItem(ctx, setting.defaultResult, "incineratorData.defaultDrop", result);
            // The incinerator's recipes live in the settings object itself, so empty lists are
            // passed and only the Modify can be written.
            AddStation(ctx, prefab, setting, (new List<ConversionDef>(), new List<ConversionDef>()), result);
        }
    }

    // Result defaults to Coal, ResultAmount to 1, Priority to 0, and RequireOnlyOne to true.
    private static List<IncineratorConversionDef> IncineratorConversions(WackyImporter ctx, WackyNode block, ImportReport.FileResult result)
    {
        // A missing list returns null, which AddStation reads as no incinerator recipes. A present
        // but empty list still counts as a setting.
        List<WackyNode> list = block.ChildList("incineratorConversion");
        if (list == null) return null;
        List<IncineratorConversionDef> defs = new();
        foreach (WackyNode entry in list)
        {
            string product = entry.Str("Result") ?? "Coal";
            CheckItem(ctx, product, entry.Where("Result"), result);
            // A missing Result becomes Coal, and the check above still runs on that name.
            IncineratorConversionDef def = new() { result = product, resultAmount = entry.Int("ResultAmount") ?? 1, priority = entry.Int("Priority") ?? 0, anyOneIngredient = entry.Bool("RequireOnlyOne") ?? true, ingredients = new List<IncineratorIngredientDef>() };
            foreach (WackyNode ingredient in entry.ChildList("Requirements") ?? new List<WackyNode>())
            {
                string name = ingredient.Str("Name"); int amount = ingredient.Int("Amount") ?? 1;
                // An ingredient with no name is skipped, even though its Amount was already read.
                if (string.IsNullOrEmpty(name)) continue;
                CheckItem(ctx, name, ingredient.Where("Name"), result);
                def.ingredients.Add(new IncineratorIngredientDef { prefab = name, amount = amount });
            }
            entry.Converted.Add($"{entry.Name} -> incineratorConversions, making {product}");
            defs.Add(def);
        }
        return defs;
    }

    // A null amount or cookTime reader leaves that value unset on the conversions it adds.
    private static (List<ConversionDef> Adds, List<ConversionDef> Removes) Lists(WackyImporter ctx, WackyNode block, string key, Func<WackyNode, int?> amount, Func<WackyNode, float?> cookTime, ImportReport.FileResult result)
    {
        // Both lists are always returned, possibly empty. AddStation can therefore test Count
        // without checking for null.
        List<ConversionDef> adds = new(), removes = new();
        List<WackyNode> entries = block.ChildList(key);
        if (entries == null) return (adds, removes);
        foreach (WackyNode entry in entries)
        {
            string from = entry.Str("FromName"), to = entry.Str("ToName");
            // Only an explicit Remove: true removes. A false or missing value adds or updates the
            // conversion.
            bool remove = entry.Bool("Remove") == true;
            entry.Converted.Add($"{entry.Name} -> {(remove ? "removed" : "added or updated")} conversion from {from ?? "nothing"}");
            CheckItem(ctx, from, entry.Where("FromName"), result);
            CheckItem(ctx, to, entry.Where("ToName"), result);
            if (remove)
            {
                // These have no counterpart in a Remove entry, so they are marked as read.
                entry.Use("CookTime");
                entry.Use("Amount");
                // A Remove entry carries only fromPrefab, so ToName is checked and reported but
                // not written.
                removes.Add(new ConversionDef { fromPrefab = from });
            }
            else
            {
                adds.Add(new ConversionDef { fromPrefab = from, toPrefab = to, amount = amount?.Invoke(entry), cookTime = cookTime?.Invoke(entry) });
            }
        }
        return (adds, removes);
    }

    // The Modify is only written when the block sets something besides its lists.
    private static void AddStation(WackyImporter ctx, string prefab, ConversionModification settings, (List<ConversionDef> Adds, List<ConversionDef> Removes) lists, ImportReport.FileResult result)
    {
        // This lists every settings member the four blocks can set. A block that holds only
        // conversion lists writes no Modify.
        bool hasSettings = settings.fuelItem != null || settings.overCookedItem != null || settings.maxOres.HasValue || settings.maxFuel.HasValue || settings.fuelPerProduct.HasValue || settings.conversionTime.HasValue || settings.secPerFuel.HasValue || settings.spawnStack.HasValue || settings.requiresRoof.HasValue || settings.requiresFire.HasValue || settings.defaultResult != null || settings.defaultCost.HasValue || settings.incineratorConversions != null;
        // All three keys are checked against the same existing conversion keys. The _add and
        // _remove suffixes keep them apart from the Modify key for the same prefab.
        ICollection<string> taken = ConversionUpdater.ConversionsToModify.Keys;
        if (hasSettings)
        {
            string key = ctx.NewKey("conversion", prefab, taken);
            ctx.Conversions.Add(key, settings);
            result.Targets.Add($"{key} (Modify) in Wacky_Conversions.yaml");
        }
        if (lists.Adds.Count > 0)
        {
            string key = ctx.NewKey("conversion", prefab + "_add", taken);
            ctx.Conversions.Add(key, new ConversionModification { action = ConversionAction.Add, prefab = prefab, conversions = lists.Adds });
            result.Targets.Add($"{key} (Add) in Wacky_Conversions.yaml");
        }
        if (lists.Removes.Count > 0)
        {
            string key = ctx.NewKey("conversion", prefab + "_remove", taken);
            ctx.Conversions.Add(key, new ConversionModification { action = ConversionAction.Remove, prefab = prefab, conversions = lists.Removes });
            result.Targets.Add($"{key} (Remove) in Wacky_Conversions.yaml");
        }
    }

    /// <summary>
    /// An empty or null name is ignored. An unknown name only adds a warning, and the caller keeps
    /// the value.
    /// </summary>
    private static void CheckItem(WackyImporter ctx, string item, string where, ImportReport.FileResult result)
    {
        if (!string.IsNullOrEmpty(item) && !ctx.ItemKnown(item))
            result.Warnings.Add($"{where}: no item named {item} exists in this game");
    }
}
