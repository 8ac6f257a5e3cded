/*
 * Changes a building prefab's components in place from one PieceModification and restores them on
 * RevertAll. Apply sends each settings block that is present to its own method. Part records a
 * component's listed fields the first time it is touched, keyed by prefab name. Containers created
 * where none existed are kept in a separate list. RevertAll writes the recorded values back and
 * destroys the created containers. Any setting left null keeps the component's current value.
 */
using System;
using System.Collections.Generic;
using RecipeManager.Common;
using RecipeManager.Common.DataObjects;
using UnityEngine;
using Logger = RecipeManager.Common.Logger;

namespace RecipeManager
{
	/// <summary>
	/// Applies piece modification settings to a piece prefab's wear, crafting station, station
	/// extension, container and fireplace components, and restores their original values on
	/// revert.
	/// </summary>
	internal static class PieceComponents
	{
		internal static void RevertAll()
		{
			// Originals is never cleared, so the values first recorded stay the baseline for every
			// later apply and revert, and a component touched again is not recorded a second time.
			foreach (KeyValuePair<string, List<(Component, FieldSnapshot)>> prefab in Originals)
			{
				foreach ((Component component, FieldSnapshot snapshot) in prefab.Value)
				{
					// A recorded component that Unity has since destroyed compares equal to null
					// and is passed over.
					if (component != null)
					{
						snapshot.WriteTo(component);
					}
				}
			}

			// Created containers are never recorded in Originals, so reverting removes them
			// instead of restoring them.
			foreach (Container container in AddedContainers)
			{
				if (container != null)
				{
					// Passing true also allows destroying a component that sits on a prefab asset
					// and not on a scene object.
					UnityEngine.Object.DestroyImmediate(container, true);
				}
			}

			AddedContainers.Clear();
		}

		/// <summary>
		/// Each block runs only when its settings are present. Wear, extension and fireplace values
		/// that come from elsewhere are read from tracked, which holds a station reference and a
		/// fuel item.
		/// </summary>
		internal static void Apply(string key, GameObject prefab, PieceModification def, TrackedPiece tracked)
		{
			if (def.wearNTear != null)
			{
				ApplyWear(key, prefab, def.wearNTear);
			}

			// An added piece that already carries a crafting station gets a station name even when
			// there is no station block. For example, action Add with def.station null still calls
			// ApplyStation when the prefab has a CraftingStation.
			bool ownStation = def.action == PieceAction.Add
				&& prefab.GetComponent<CraftingStation>() != null;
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

		/// <summary>
		/// Returns the prefab's component of type T, recording its original field values the
		/// first time, or logs a warning and returns null when the prefab has none.
		/// </summary>
		private static T Part<T>(string key, GameObject prefab, string block, string[] fields)
			where T : Component
		{
			T part = prefab.GetComponent<T>();
			if (part == null)
			{
				Logger.LogWarning($"Piece modification '{key}' sets {block}, but {prefab.name} has no {typeof(T).Name}. Those settings are skipped.");
				return null;
			}

			// Snapshots are grouped by prefab name, and within a group they are matched by
			// component identity.
			if (!Originals.TryGetValue(prefab.name, out List<(Component component, FieldSnapshot original)> snapshots))
			{
				snapshots = new List<(Component component, FieldSnapshot original)>();
				Originals.Add(prefab.name, snapshots);
			}

			// Recording only once keeps a second apply from storing values that were already
			// modified as the originals.
			if (!snapshots.Exists(entry => entry.component == part))
			{
				snapshots.Add((part, FieldSnapshot.Of(part, fields)));
			}

			return part;
		}

		private static void ApplyWear(string key, GameObject prefab, WearNTearSettings s)
		{
			WearNTear wear = Part<WearNTear>(key, prefab, "wearNTear", WearFields);
			if (wear == null)
			{
				return;
			}

			// Each Set leaves the field untouched when its setting is null.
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
				// The modifiers are read into a local, changed through ref, then assigned back to
				// wear.m_damages once the loop ends.
				HitData.DamageModifiers damages = wear.m_damages;
				foreach (DamageResistance resistance in s.resistances)
				{
					if (resistance == null)
					{
						continue;
					}

					// Entries are applied in list order, so a later entry for the same type
					// overrides an earlier one. An unsupported type is only logged, and the
					// remaining entries still apply.
					if (!SetResistance(ref damages, resistance.type, resistance.modifier))
					{
						Logger.LogWarning($"Piece modification '{key}' gives {prefab.name} a resistance to {resistance.type} damage, which pieces have none of. It is skipped.");
					}
				}
				wear.m_damages = damages;
			}
		}

		/// <summary>
		/// Each type has its own field. Returns false for types with no field of their own.
		/// </summary>
		internal static bool SetResistance(ref HitData.DamageModifiers damages, HitData.DamageType type, HitData.DamageModifier modifier)
		{
			// Any other value leaves damages unchanged and returns false, which ApplyWear reports
			// as a warning.
			switch (type)
			{
				case HitData.DamageType.Blunt: damages.m_blunt = modifier; return true;
				case HitData.DamageType.Slash: damages.m_slash = modifier; return true;
				case HitData.DamageType.Pierce: damages.m_pierce = modifier; return true;
				case HitData.DamageType.Chop: damages.m_chop = modifier; return true;
				case HitData.DamageType.Pickaxe: damages.m_pickaxe = modifier; return true;
				case HitData.DamageType.Fire: damages.m_fire = modifier; return true;
				case HitData.DamageType.Frost: damages.m_frost = modifier; return true;
				case HitData.DamageType.Lightning: damages.m_lightning = modifier; return true;
				case HitData.DamageType.Poison: damages.m_poison = modifier; return true;
				case HitData.DamageType.Spirit: damages.m_spirit = modifier; return true;
				case HitData.DamageType.NonPlayer: damages.m_nonPlayer = modifier; return true;
				default: return false;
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
			var stationName = Tokens.Resolve(s?.name, Tokens.PiecePrefix, prefab.name, "_station");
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
			StationExtension extension = Part<StationExtension>(key, prefab, "stationExtension", ExtensionFields);
			if (extension == null)
			{
				return;
			}

			// The station from tracked replaces the prefab's own only when it is non-null.
			// m_craftingStation is among the recorded fields, so this change is reverted too.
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
			Container container = prefab.GetComponent<Container>();
			// A container is treated as added when this class created it on an earlier apply. It
			// is then never recorded, because reverting must destroy it, not restore it.
			bool added = container != null && AddedContainers.Contains(container);

			if (container == null)
			{
				container = AddContainer(key, prefab);
				if (container == null)
				{
					return;
				}

				added = true;
			}
			else if (!added)
			{
				Part<Container>(key, prefab, "container", ContainerFields);
			}

			// An added one is being created outright, so setting its size is not shrinking it.
			if (!added
				&& ((s.width is int width && width < container.m_width) || (s.height is int height && height < container.m_height)))
			{
				Logger.LogWarning($"Piece modification '{key}' makes {prefab.name} smaller. Items already stored past its new size can be lost when it next loads.");
			}

			if (s.width != null)
			{
				// Zero or negative sizes become 1.
				container.m_width = Math.Max(1, s.width.Value);
			}

			if (s.height != null)
			{
				container.m_height = Math.Max(1, s.height.Value);
			}

			Set(ref container.m_checkGuardStone, s.checkWard);
			Set(ref container.m_autoDestroyEmpty, s.autoDestroyIfEmpty);
		}

		/// <summary>
		/// Adds a container to a breakable networked piece that has nothing hoverable or
		/// interactable, taking its size, ward check and effects from the wooden chest.
		/// </summary>
		private static Container AddContainer(string key, GameObject prefab)
		{
			// Both a ZNetView and a WearNTear are required before any component is added.
			if (prefab.GetComponent<ZNetView>() == null || prefab.GetComponent<WearNTear>() == null)
			{
				Logger.LogWarning($"Piece modification '{key}' makes {prefab.name} a container, but it does not break the way a building piece does, so removing it would lose what it holds. Its container settings are skipped.");
				return null;
			}

			// The search passes true, so inactive children are checked as well. The first
			// hoverable or interactable behaviour found cancels the addition.
			foreach (MonoBehaviour behaviour in prefab.GetComponentsInChildren<MonoBehaviour>(true))
			{
				if (behaviour is Hoverable || behaviour is Interactable)
				{
					Logger.LogWarning($"Piece modification '{key}' makes {prefab.name} a container, but it already shows text or does something when used ({behaviour.GetType().Name}), which would hide the container. Its container settings are skipped.");
					return null;
				}
			}

			GameObject chest = Jotunn.Managers.PrefabManager.Instance.GetPrefab("piece_chest_wood");
			// When the chest prefab or its Container cannot be found, the new container keeps the
			// defaults that AddComponent gives it.
			Container template = chest != null ? chest.GetComponent<Container>() : null;
			Container container = prefab.AddComponent<Container>();
			Piece piece = prefab.GetComponent<Piece>();

			container.m_name = piece != null ? piece.m_name : prefab.name;

			container.m_privacy = Container.PrivacySetting.Public;

			if (template != null)
			{
				container.m_width = template.m_width;
				container.m_height = template.m_height;
				container.m_checkGuardStone = template.m_checkGuardStone;
				container.m_openEffects = template.m_openEffects;
				container.m_closeEffects = template.m_closeEffects;
			}

			// Tracking the container here is what lets RevertAll destroy it and lets
			// ApplyContainer skip the shrink warning later.
			AddedContainers.Add(container);

			// Announced once per prefab; later calls log at Debug.
			if (Announced.Add(prefab.name))
			{
				Logger.LogInfo($"Piece modification '{key}' made {prefab.name} a container. Every {prefab.name} becomes one as its area loads.");
			}
			else
			{
				Logger.LogDebug($"Gave {prefab.name} its container again.");
			}
			return container;
		}

		private static void ApplyFireplace(string key, GameObject prefab, FireplaceSettings s, TrackedPiece tracked)
		{
			Fireplace fire = Part<Fireplace>(key, prefab, "fireplace", FireplaceFields);
			if (fire == null)
			{
				return;
			}

			Set(ref fire.m_startFuel, s.startFuel);
			Set(ref fire.m_maxFuel, s.maxFuel);
			Set(ref fire.m_secPerFuel, s.secPerFuel);
			Set(ref fire.m_infiniteFuel, s.infiniteFuel);

			// The fuel item comes from tracked and not from s. A null value keeps the current
			// m_fuelItem.
			if (tracked.fireplaceFuel != null)
			{
				fire.m_fuelItem = tracked.fireplaceFuel;
			}

			Set(ref fire.m_canTurnOff, s.canTurnOff);
			Set(ref fire.m_canRefill, s.canRefill);
			Set(ref fire.m_igniteInterval, s.igniteInterval);
			Set(ref fire.m_igniteChance, s.igniteChance);
			Set(ref fire.m_igniteSpread, s.igniteSpread);
		}

		/// <summary>
		/// This is the one rule behind every optional setting: null means keep the current value,
		/// and a value means overwrite. No range checks are made here.
		/// </summary>
		internal static void Set<T>(ref T field, T? configured) where T : struct
		{
			if (configured != null)
			{
				field = configured.Value;
			}
		}

		/// <summary>
		/// Each list must name every field that its Apply method writes, or a change to an unlisted
		/// field survives RevertAll. m_damages and m_fuelItem are written outside Set, and both are
		/// listed.
		/// </summary>
		private static readonly string[] WearFields =
		{
			"m_health", "m_materialType", "m_noRoofWear", "m_noSupportWear", "m_supports",
			"m_triggerPrivateArea", "m_burnable", "m_minToolTier", "m_ashDamageImmune",
			"m_ashDamageResist", "m_snowDamageImmune", "m_damages"
		};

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

		private static readonly List<Container> AddedContainers = new List<Container>();
		/// <summary>
		/// Prefab names whose container addition has already been logged at Info. RevertAll does
		/// not clear this set, so adding the container again after a revert logs at Debug.
		/// </summary>
		private static readonly HashSet<string> Announced = new HashSet<string>();
	}
}
