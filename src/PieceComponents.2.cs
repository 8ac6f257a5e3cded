using System;
using System.Collections.Generic;
using RecipeManager.Common;
using RecipeManager.Common.DataObjects;
using UnityEngine;
using Logger = RecipeManager.Common.Logger;

namespace RecipeManager
{
    /// <summary>Edits the built pieces themselves: their durability and resistances (WearNTear),
    /// what they do in interaction with other pieces and the player (CraftingStation,
    /// StationExtension, Container), and how long they burn (Fireplace).</summary>
    internal static class PieceComponents
    {
        /// <summary>
        /// Writes every captured snapshot back onto its component. Unity reports destroyed
        /// components as null, so those are skipped. The records are kept afterwards, so the values
        /// taken before the first change stay the ones restored on every later call.
        /// </summary>
        internal static void RevertAll()
        {
            foreach (var entry in Originals)
            {
                foreach ((Component component, FieldSnapshot snapshot) in entry.Value)
                {
                    if (component != null)
                    {
                        snapshot.WriteTo(component);
                    }
                }
            }
        }

        internal static void Apply(string key, GameObject prefab, PieceModification def, TrackedPiece tracked)
        {
            if (def.wearNTear != null)
            {
                ApplyWear(key, prefab, def.wearNTear);
            }

            // A piece added by a modification that already carries a CraftingStation goes through
            // the station step even with no station block, so its bench still gets a name.
            var ownStation = def.action == PieceAction.Add && prefab.GetComponent<CraftingStation>() != null;
            if (def.station != null || ownStation)
            {
                ApplyStation(key, prefab, def, ownStation);
            }
            if (def.stationExtension != null)
            {
                ApplyExtension(key, prefab, def.stationExtension, tracked);
            }
            if (def.container != null)
            {
                ApplyContainer(key, prefab, def.container);
            }
            if (def.fireplace != null)
            {
                ApplyFireplace(key, prefab, def.fireplace, tracked);
            }
        }

        // The fields each component has captured before its first change, so RevertAll can
        // restore them.
        private static readonly string[] WearFields =
        [
            nameof(WearNTear.m_health), nameof(WearNTear.m_materialType), nameof(WearNTear.m_noRoofWear),
            nameof(WearNTear.m_noSupportWear), nameof(WearNTear.m_supports), nameof(WearNTear.m_triggerPrivateArea),
            nameof(WearNTear.m_burnable), nameof(WearNTear.m_minToolTier), nameof(WearNTear.m_ashDamageImmune),
            nameof(WearNTear.m_ashDamageResist), nameof(WearNTear.m_snowDamageImmune), nameof(WearNTear.m_damages),
        ];

        private static readonly string[] StationFields =
        [
            nameof(CraftingStation.m_name), nameof(CraftingStation.m_discoverRange),
            nameof(CraftingStation.m_rangeBuild), nameof(CraftingStation.m_extraRangePerLevel),
            nameof(CraftingStation.m_useDistance), nameof(CraftingStation.m_craftRequireRoof),
            nameof(CraftingStation.m_craftRequireFire), nameof(CraftingStation.m_showBasicRecipies),
            nameof(CraftingStation.m_canRepair),
        ];

        private static readonly string[] ExtensionFields =
        [
            nameof(StationExtension.m_craftingStation), nameof(StationExtension.m_maxStationDistance),
            nameof(StationExtension.m_stack), nameof(StationExtension.m_continousConnection),
        ];

        private static readonly string[] ContainerFields =
        [
            nameof(Container.m_width), nameof(Container.m_height),
            nameof(Container.m_checkGuardStone), nameof(Container.m_autoDestroyEmpty),
        ];

        private static readonly string[] FireplaceFields =
        [
            nameof(Fireplace.m_startFuel), nameof(Fireplace.m_maxFuel), nameof(Fireplace.m_secPerFuel),
            nameof(Fireplace.m_infiniteFuel), nameof(Fireplace.m_fuelItem), nameof(Fireplace.m_canTurnOff),
            nameof(Fireplace.m_canRefill), nameof(Fireplace.m_igniteInterval), nameof(Fireplace.m_igniteChance),
            nameof(Fireplace.m_igniteSpread),
        ];

        /// <summary>
        /// Keyed by prefab name, with one entry per component. Prefabs sharing a name share one
        /// list, and entries are told apart by component reference.
        /// </summary>
        private static readonly Dictionary<string, List<(Component component, FieldSnapshot original)>> Originals = new();

        /// <summary>
        /// Returns null after logging when the prefab lacks the component, so the caller skips only
        /// that block. Only the fields in the given list are captured. A field an Apply method
        /// writes that is missing from its list is never restored by RevertAll.
        /// </summary>
        private static T Part<T>(string key, GameObject prefab, string block, string[] fields) where T : Component
        {
            var part = prefab.GetComponent<T>();
            if (part == null)
            {
                Logger.LogWarning($"Piece modification '{key}' sets {block}, but {prefab.name} has no "
                                  + $"{typeof(T).Name}. Those settings are skipped.");
                return null;
            }

            if (!Originals.TryGetValue(prefab.name, out var record))
            {
                record = [];
                Originals.Add(prefab.name, record);
            }
            // Only the first capture is kept: a later one would record values already changed.
            if (!record.Exists(entry => entry.component == part))
            {
                // The capture happens before the part is returned, so every change the caller
                // makes comes after it.
                record.Add((part, FieldSnapshot.Of(part, fields)));
            }
            return part;
        }

        private static void ApplyWear(string key, GameObject prefab, WearNTearSettings s)
        {
            var wear = Part<WearNTear>(key, prefab, "wearNTear", WearFields);
            if (wear == null)
            {
                return;
            }

            Set(ref wear.m_health, s.health);
            Set(ref wear.m_materialType, s.materialType);
            Set(ref wear.m_noRoofWear, s.noRoofWear);
            Set(ref wear.m_noSupportWear, s.noSupportWear);
            Set(ref wear.m_supports, s.supports);
            Set(ref wear.m_triggerPrivateArea, s.triggerPrivateArea);
            Set(ref wear.m_burnable, s.burnable);
            Set(ref wear.m_minToolTier, s.minToolTier);
            Set(ref wear.m_ashDamageImmune, s.ashDamageImmune);
            Set(ref wear.m_ashDamageResist, s.ashDamageResist);
            Set(ref wear.m_snowDamageImmune, s.snowDamageImmune);

            if (s.resistances != null)
            {
                // m_damages is a struct, so it has to be pulled out, changed, and set back.
                var damages = wear.m_damages;
                foreach (var resistance in s.resistances)
                {
                    // Null entries are skipped without a warning.
                    if (resistance == null || SetResistance(ref damages, resistance.type, resistance.modifier))
                    {
                        continue;
                    }
                    // A type with no matching field is reported rather than silently dropped.
                    Logger.LogWarning(
                        $"Piece modification '{key}' gives {prefab.name} a resistance to {resistance.type} damage,"
                        + " which pieces have none of. It is skipped.");
                }
                // Written back even when every entry was skipped, in which case the copy is
                // unchanged.
                wear.m_damages = damages;
            }
        }

        /// <summary>
        /// Returns false for any type without a matching field, which leaves damages unchanged. The
        /// caller decides whether to report it.
        /// </summary>
        internal static bool SetResistance(ref HitData.DamageModifiers damages, HitData.DamageType type,
            HitData.DamageModifier modifier)
        {
            switch (type)
            {
                case HitData.DamageType.Blunt:     damages.m_blunt = modifier; return true;
                case HitData.DamageType.Slash:     damages.m_slash = modifier; return true;
                case HitData.DamageType.Pierce:    damages.m_pierce = modifier; return true;
                case HitData.DamageType.Chop:      damages.m_chop = modifier; return true;
                case HitData.DamageType.Pickaxe:   damages.m_pickaxe = modifier; return true;
                case HitData.DamageType.Fire:      damages.m_fire = modifier; return true;
                case HitData.DamageType.Frost:     damages.m_frost = modifier; return true;
                case HitData.DamageType.Lightning: damages.m_lightning = modifier; return true;
                case HitData.DamageType.Poison:    damages.m_poison = modifier; return true;
                case HitData.DamageType.Spirit:    damages.m_spirit = modifier; return true;
                case HitData.DamageType.NonPlayer: damages.m_nonPlayer = modifier; return true;
                default:                           return false;
            }
        }

        private static void ApplyStation(string key, GameObject prefab, PieceModification def, bool ownStation)
        {
            var station = Part<CraftingStation>(key, prefab, "station", StationFields);
            if (station == null)
            {
                return;
            }

            var s = def.station;
            var stationName = Tokens.Resolve(s?.name, "rm_piece_", prefab.name, "_station");
            // A bench added without a name of its own takes the piece's name, or else the prefab's.
            if (stationName == null && ownStation)
            {
                var ownPiece = prefab.GetComponent<Piece>();
                // The piece's own m_name is used only when this modification sets a piece name and
                // the prefab has a Piece. Otherwise the prefab name is used.
                stationName = def.PieceName != null && ownPiece != null ? ownPiece.m_name : prefab.name;
            }
            // With no name resolved, the bench keeps its current m_name.
            if (stationName != null)
            {
                station.m_name = stationName;
            }
            // A bench reached only through ownStation gets its name and nothing else.
            if (s == null)
            {
                return;
            }

            Set(ref station.m_discoverRange, s.discoveryRange);
            Set(ref station.m_rangeBuild, s.buildRange);
            Set(ref station.m_extraRangePerLevel, s.extraRangePerLevel);
            Set(ref station.m_useDistance, s.useDistance);

            // A roof can't be required without a point to check for one from.
            if (s.craftRequiresRoof == true && station.m_roofCheckPoint == null)
            {
                // m_craftRequireRoof is left as it was, not set to false.
                Logger.LogWarning($"Piece modification '{key}' makes {prefab.name} need a roof, but it "
                                  + "has no point to check for one from. That setting is ignored.");
            }
            else
            {
                Set(ref station.m_craftRequireRoof, s.craftRequiresRoof);
            }

            Set(ref station.m_craftRequireFire, s.craftRequiresFire);
            Set(ref station.m_showBasicRecipies, s.showBasicRecipes);
            Set(ref station.m_canRepair, s.canRepair);
        }

        private static void ApplyExtension(string key, GameObject prefab, StationExtensionSettings s, TrackedPiece tracked)
        {
            var extension = Part<StationExtension>(key, prefab, "stationExtension", ExtensionFields);
            if (extension == null)
            {
                return;
            }

            // The linked bench comes from tracked, not from the settings. When it is null, the
            // existing link is kept.
            if (tracked.extensionStation != null)
            {
                extension.m_craftingStation = tracked.extensionStation;
            }

            Set(ref extension.m_maxStationDistance, s.maxStationDistance);
            Set(ref extension.m_stack, s.stack);
            Set(ref extension.m_continousConnection, s.continuousConnection);
        }

        private static void ApplyContainer(string key, GameObject prefab, ContainerSettings s)
        {
            var container = Part<Container>(key, prefab, "container", ContainerFields);
            if (container == null)
            {
                return;
            }
            // Shrinking is allowed, but flagged: items stored past the new size can be lost.
            if ((s.width.HasValue && s.width.Value < container.m_width)
                || (s.height.HasValue && s.height.Value < container.m_height))
            {
                Logger.LogWarning($"Piece modification '{key}' makes {prefab.name} smaller. Items "
                                  + "already stored past its new size can be lost when it next loads.");
            }
            // Zero or negative sizes are raised to 1, so a width of 0 or -3 gives a 1-wide
            // container. The shrink warning above compares the value before this clamp with the
            // current size, which may already have been changed.
            if (s.width.HasValue)
            {
                container.m_width = Math.Max(1, s.width.Value);
            }
            if (s.height.HasValue)
            {
                container.m_height = Math.Max(1, s.height.Value);
            }

            Set(ref container.m_checkGuardStone, s.checkWard);
            Set(ref container.m_autoDestroyEmpty, s.autoDestroyIfEmpty);
        }

        private static void ApplyFireplace(string key, GameObject prefab, FireplaceSettings s, TrackedPiece tracked)
        {
            var fireplace = Part<Fireplace>(key, prefab, "fireplace", FireplaceFields);
            if (fireplace == null)
            {
                return;
            }

            Set(ref fireplace.m_startFuel, s.startFuel);
            Set(ref fireplace.m_maxFuel, s.maxFuel);
            Set(ref fireplace.m_secPerFuel, s.secPerFuel);
            Set(ref fireplace.m_infiniteFuel, s.infiniteFuel);
            // The fuel item comes from tracked. When it is null, the current fuel item stays.
            if (tracked.fireplaceFuel != null)
            {
                fireplace.m_fuelItem = tracked.fireplaceFuel;
            }
            Set(ref fireplace.m_canTurnOff, s.canTurnOff);
            Set(ref fireplace.m_canRefill, s.canRefill);
            Set(ref fireplace.m_igniteInterval, s.igniteInterval);
            Set(ref fireplace.m_igniteChance, s.igniteChance);
            Set(ref fireplace.m_igniteSpread, s.igniteSpread);
        }

        /// <summary>
        /// A null option leaves the field as it is. That may be the original value or one set by an
        /// earlier Apply.
        /// </summary>
        private static void Set<T>(ref T field, T? configured) where T : struct
        {
            if (configured != null)
            {
                field = configured.Value;
            }
        }
    }
}
