/*
 * Changes an item's shared data from an addition definition and can later undo those changes.
 * Before an addition is applied, CaptureOriginal stores a Snapshot of the changeable fields under
 * the prefab name in a static dictionary. Apply then runs the value setters in a fixed order and
 * ends with ApplyReferences, which resolves status effect names in the object DB and prefab names
 * through Jotunn's PrefabManager. Each setter writes only settings that are not null, so anything
 * left out of a definition keeps its current value. Attack values are added to the snapshot later,
 * and only when an addition touches an attack; RestoreOriginal writes the stored values back.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using RecipeManager.Common.DataObjects;
using UnityEngine;

namespace RecipeManager.Common
{
	/// <summary>
	/// Changes the attributes an addition can carry on an item's shared data, and keeps the
	/// original values so they can be put back.
	/// </summary>
	internal static class ItemAttributes
	{
		// The objects as they were before anything was changed, for when the addition is removed
		// again.
		private static readonly Dictionary<string, Snapshot> Originals = new Dictionary<string, Snapshot>();

		/// <summary>
		/// The damage types BuildResistances accepts, eleven in all; an entry with any other type
		/// is dropped with a warning. The warning text in BuildResistances lists these names by
		/// hand, so changing this set also means changing that message.
		/// </summary>
		internal static readonly HashSet<HitData.DamageType> ResistableTypes = new HashSet<HitData.DamageType>
		{
			HitData.DamageType.Blunt,
			HitData.DamageType.Slash,
			HitData.DamageType.Pierce,
			HitData.DamageType.Chop,
			HitData.DamageType.Pickaxe,
			HitData.DamageType.Fire,
			HitData.DamageType.Frost,
			HitData.DamageType.Lightning,
			HitData.DamageType.Poison,
			HitData.DamageType.Spirit,
			HitData.DamageType.NonPlayer,
		};

		/// <summary>
		/// Compared without regard to case, so "None" and "NONE" also match. For a set name it
		/// clears m_setName; for a status effect or prefab reference it makes TryFindEffect or
		/// TryFindPrefab return assign true with a null result, which clears that slot.
		/// </summary>
		private const string ClearToken = "none";

		/// <summary>
		/// ApplyDefaultHitVariant treats any hit variant below this value as "no variant of its
		/// own", and this is also the value it assigns.
		/// </summary>
		private const short DefaultHitVariant = 0;

		/// <summary>
		/// Keeps a copy of the shared data before an addition changes it, so the addition can be
		/// taken back off again. Kept the first time only, a second call is ignored.
		/// </summary>
		public static void CaptureOriginal(string prefabName, ItemDrop.ItemData.SharedData shared)
		{
			// With no name or no data nothing is stored, so HasOriginal stays false and a later
			// RestoreOriginal for that name returns false.
			if (string.IsNullOrEmpty(prefabName) || shared == null)
			{
				return;
			}

			// The first capture wins because a later call could see values an addition has already
			// written; keeping the first one lets a restore return to the state from before any
			// addition.
			if (!Originals.ContainsKey(prefabName))
			{
				// Snapshot.From leaves both attack slots empty; CaptureAttacks fills them later,
				// when ApplyWeapon first sees an addition with attack settings.
				Originals.Add(prefabName, Snapshot.From(shared));
			}
		}

		/// <summary>
		/// Puts an object back to what CaptureOriginal kept of it. True when there was anything to
		/// put back - when there was not, the object is still what was changed.
		/// </summary>
		public static bool RestoreOriginal(string prefabName, ItemDrop.ItemData.SharedData shared)
		{
			// prefabName must not be null here, because a Dictionary lookup rejects a null key. A
			// missing entry returns false and changes nothing.
			if (shared == null || !Originals.TryGetValue(prefabName, out Snapshot snapshot))
			{
				return false;
			}

			// The snapshot stays in the dictionary, so restoring again, or applying and then
			// restoring once more, returns each time to the same first-captured state.
			snapshot.WriteTo(shared);
			return true;
		}

		/// <summary>True when an original has been kept for the prefab.</summary>
		public static bool HasOriginal(string prefabName)
		{
			// ApplyWeapon checks the same dictionary: without an original for the prefab, changes
			// to the attacks are not remembered and cannot be undone.
			return Originals.ContainsKey(prefabName);
		}

		/// <summary>
		/// Applies an addition's values to one shared data instance, then resolves its references.
		/// False when a reference could not be resolved.
		/// </summary>
		public static bool Apply(ItemDrop.ItemData.SharedData shared, ItemAddition def, bool warnOnMissingReference)
		{
			// Missing input counts as success rather than failure, so false reaches the caller
			// only when a reference could not be resolved.
			if (shared == null || def == null)
			{
				return true;
			}

			// The plain value setters run before ApplyReferences for a reason:
			// ApplyAttackReferences reads attack.m_spawnOnHitChance to decide whether to warn, and
			// ApplyAttack may have just set that value from the same definition. If references ran
			// first, the warning would check the old chance.
			ApplyGeneral(shared, def);
			ApplyQuality(shared, def);
			ApplyDurability(shared, def);
			ApplyFood(shared, def);
			ApplyWeapon(shared, def);
			ApplyArmor(shared, def);
			ApplyStaminaModifiers(shared, def);
			ApplyAdrenaline(shared, def);
			ApplyResistances(shared, def);
			ApplySetBonus(shared, def);

			// The result reflects only reference resolution. Invalid plain values such as a
			// maxLevel of 0 log a warning in their setter and are skipped, but they do not make
			// Apply return false.
			return ApplyReferences(shared, def, warnOnMissingReference);
		}

		/// <summary>
		/// Like every setter here, each setting is nullable and null leaves the field untouched. A
		/// definition that sets only weight changes m_weight and nothing else.
		/// </summary>
		private static void ApplyGeneral(ItemDrop.ItemData.SharedData shared, ItemAddition def)
		{
			if (def.weight != null)
			{
				shared.m_weight = def.weight.Value;
			}

			if (def.maxStackSize != null)
			{
				shared.m_maxStackSize = def.maxStackSize.Value;
			}

			if (def.value != null)
			{
				shared.m_value = def.value.Value;
			}

			if (def.teleportable != null)
			{
				shared.m_teleportable = def.teleportable.Value;
			}

			if (def.equipDuration != null)
			{
				shared.m_equipDuration = def.equipDuration.Value;
			}

			if (def.questItem != null)
			{
				shared.m_questItem = def.questItem.Value;
			}
		}

		/// <summary>
		/// A missing quality block leaves all quality fields as they are.
		/// </summary>
		private static void ApplyQuality(ItemDrop.ItemData.SharedData shared, ItemAddition def)
		{
			ItemQuality values = def.quality;
			if (values == null)
			{
				return;
			}

			if (values.maxLevel != null)
			{
				// maxLevel is the only quality value checked for range. For example 0 logs a
				// warning and keeps the current m_maxQuality, while 1 or more is written. The
				// other quality values are written as given.
				if (values.maxLevel.Value < 1)
				{
					Logger.LogWarning($"{def.prefab} has a quality maxLevel of {values.maxLevel.Value}, it has to be at least 1 and will be ignored.");
				}
				else
				{
					shared.m_maxQuality = values.maxLevel.Value;
				}
			}

			if (values.weightPerLevel != null)
			{
				shared.m_scaleWeightByQuality = values.weightPerLevel.Value;
			}

			if (values.upgradeChance != null)
			{
				shared.m_upgradeChance = values.upgradeChance.Value;
			}

			if (values.breakChance != null)
			{
				shared.m_breakChance = values.breakChance.Value;
			}

			if (values.upgradeSteps != null)
			{
				shared.m_successUpgradeSteps = values.upgradeSteps.Value;
			}

			if (values.breakRefund != null)
			{
				shared.m_breakReturnIngreientsAmount = values.breakRefund.Value;
			}
		}

		/// <summary>
		/// Durability values are copied without range checks, so a negative max or drain is written
		/// exactly as configured.
		/// </summary>
		private static void ApplyDurability(ItemDrop.ItemData.SharedData shared, ItemAddition def)
		{
			ItemDurability values = def.durability;
			if (values == null)
			{
				return;
			}

			if (values.enabled != null)
			{
				shared.m_useDurability = values.enabled.Value;
			}

			if (values.max != null)
			{
				shared.m_maxDurability = values.max.Value;
			}

			if (values.perLevel != null)
			{
				shared.m_durabilityPerLevel = values.perLevel.Value;
			}

			if (values.drainPerUse != null)
			{
				shared.m_useDurabilityDrain = values.drainPerUse.Value;
			}

			if (values.drainPerSecond != null)
			{
				shared.m_durabilityDrain = values.drainPerSecond.Value;
			}

			if (values.repairable != null)
			{
				shared.m_canBeReparied = values.repairable.Value;
			}

			if (values.destroyWhenBroken != null)
			{
				shared.m_destroyBroken = values.destroyWhenBroken.Value;
			}
		}

		/// <summary>
		/// Food values are written directly. The consume status effect is a name reference, so it
		/// is resolved later in ApplyReferences, not here.
		/// </summary>
		private static void ApplyFood(ItemDrop.ItemData.SharedData shared, ItemAddition def)
		{
			FoodStats values = def.food;
			if (values == null)
			{
				return;
			}

			if (values.health != null)
			{
				shared.m_food = values.health.Value;
			}

			if (values.stamina != null)
			{
				shared.m_foodStamina = values.stamina.Value;
			}

			if (values.eitr != null)
			{
				shared.m_foodEitr = values.eitr.Value;
			}

			if (values.duration != null)
			{
				shared.m_foodBurnTime = values.duration.Value;
			}

			if (values.regen != null)
			{
				shared.m_foodRegen = values.regen.Value;
			}

			if (values.eatAnimTime != null)
			{
				shared.m_foodEatAnimTime = values.eatAnimTime.Value;
			}

			if (values.isDrink != null)
			{
				shared.m_isDrink = values.isDrink.Value;
			}
		}

		/// <summary>
		/// Covers the weapon's plain values and its attacks. Prefab references such as spawnOnHit
		/// and the attack projectiles are handled in ApplyReferences.
		/// </summary>
		private static void ApplyWeapon(ItemDrop.ItemData.SharedData shared, ItemAddition def)
		{
			WeaponStats values = def.weapon;
			if (values == null)
			{
				return;
			}

			if (values.damage != null)
			{
				// Read into a local, patched through ref by WriteDamage and written back, so only
				// the configured damage types change. For example, setting only fire to 10 keeps
				// the current slash and pierce values.
				HitData.DamageTypes damages = shared.m_damages;
				WriteDamage(ref damages, values.damage);
				shared.m_damages = damages;
			}

			if (values.damagePerLevel != null)
			{
				// The per-level damage goes through the same read, patch and write-back steps,
				// independent of the base damage above.
				HitData.DamageTypes perLevel = shared.m_damagesPerLevel;
				WriteDamage(ref perLevel, values.damagePerLevel);
				shared.m_damagesPerLevel = perLevel;
			}

			if (values.attackForce != null)
			{
				shared.m_attackForce = values.attackForce.Value;
			}

			if (values.backstabBonus != null)
			{
				shared.m_backstabBonus = values.backstabBonus.Value;
			}

			if (values.toolTier != null)
			{
				shared.m_toolTier = values.toolTier.Value;
			}

			if (values.dodgeable != null)
			{
				shared.m_dodgeable = values.dodgeable.Value;
			}

			if (values.blockable != null)
			{
				shared.m_blockable = values.blockable.Value;
			}

			if (values.hitVariant != null)
			{
				// The accepted range is -1 through short.MaxValue. For example, 40000 is rejected
				// with a warning, because the cast to short below could not hold it, and -2 is
				// rejected too; in both cases m_hitVariant keeps its value.
				if (IsHitVariant(values.hitVariant.Value))
				{
					shared.m_hitVariant = (short)values.hitVariant.Value;
				}
				else
				{
					Logger.LogWarning($"{def.prefab} has a hitVariant of {values.hitVariant.Value}, it has to be -1 or more and will be ignored.");
				}
			}

			if (values.ammoType != null)
			{
				shared.m_ammoType = values.ammoType;
			}

			// An empty skill string is treated as not set. An unknown name logs a warning in
			// ResolveSkill and leaves m_skillType unchanged.
			if (!string.IsNullOrEmpty(values.skill))
			{
				Skills.SkillType? skill = ResolveSkill(values.skill, def.prefab);
				if (skill != null)
				{
					shared.m_skillType = skill.Value;
				}
			}

			if (values.primaryAttack != null || values.secondaryAttack != null)
			{
				// Remembered the first time only, so removing the addition puts the attack back
				// rather than setting it to nothing
				if (Originals.TryGetValue(def.prefab, out Snapshot remembered))
				{
					// CaptureAttacks fills only snapshot slots that are still empty, so the attack
					// seen first is kept. It has to run before the ApplyAttack calls below, or the
					// snapshot would record values that were already changed. If no original
					// exists for the prefab, this step is skipped and a restore will not undo
					// attack changes.
					remembered.CaptureAttacks(shared);
				}
			}

			// A slot the addition does not configure returns at once inside ApplyAttack. A
			// configured slot the item does not have logs a warning and is skipped.
			ApplyAttack(shared.m_attack, values.primaryAttack, def.prefab, "primaryAttack");
			ApplyAttack(shared.m_secondaryAttack, values.secondaryAttack, def.prefab, "secondaryAttack");
		}

		/// <summary>
		/// Sets the hit variant to fire for a weapon that has fire or lightning damage but no valid
		/// hit variant of its own, unless one of the additions sets a hit variant itself.
		/// </summary>
		public static void ApplyDefaultHitVariant(ItemDrop.ItemData.SharedData shared, IEnumerable<ItemAddition> definitions)
		{
			// Any value at or above 0 counts as the item's own variant and is left alone; only
			// negative values such as -1 go on to the checks below.
			if (shared == null || shared.m_hitVariant >= DefaultHitVariant)
			{
				return;
			}

			// definitions must not be null. Any addition with a hitVariant in the accepted range
			// stops the default, including an explicit -1, so an addition can keep a fire weapon
			// at -1 on purpose.
			foreach (ItemAddition definition in definitions)
			{
				if (definition?.weapon?.hitVariant != null && IsHitVariant(definition.weapon.hitVariant.Value))
				{
					return;
				}
			}

			// Base damage and per-level damage both count. For example, a weapon with 0 base fire
			// but 2 lightning per level still gets the default variant. The damage is read as it
			// stands, so the outcome depends on whether Apply has already written the additions'
			// damage.
			if (shared.m_damages.m_fire > 0f || shared.m_damages.m_lightning > 0f || shared.m_damagesPerLevel.m_fire > 0f || shared.m_damagesPerLevel.m_lightning > 0f)
			{
				shared.m_hitVariant = DefaultHitVariant;
			}
		}

		/// <summary>
		/// Both ends are inclusive: -1 and 32767 pass, -2 and 32768 fail.
		/// </summary>
		private static bool IsHitVariant(int value)
		{
			return value >= -1 && value <= short.MaxValue;
		}
		/// <summary>
		/// values must not be null; the callers check this first. Only the entries that are set
		/// overwrite target, so a DamageValues with only blunt set changes m_blunt and leaves the
		/// other eleven fields.
		/// </summary>
		internal static void WriteDamage(ref HitData.DamageTypes target, DamageValues values)
		{
			if (values.damage != null)
			{
				target.m_damage = values.damage.Value;
			}

			if (values.blunt != null)
			{
				target.m_blunt = values.blunt.Value;
			}

			if (values.slash != null)
			{
				target.m_slash = values.slash.Value;
			}

			if (values.pierce != null)
			{
				target.m_pierce = values.pierce.Value;
			}

			if (values.chop != null)
			{
				target.m_chop = values.chop.Value;
			}

			if (values.pickaxe != null)
			{
				target.m_pickaxe = values.pickaxe.Value;
			}

			if (values.fire != null)
			{
				target.m_fire = values.fire.Value;
			}

			if (values.frost != null)
			{
				target.m_frost = values.frost.Value;
			}

			if (values.lightning != null)
			{
				target.m_lightning = values.lightning.Value;
			}

			if (values.poison != null)
			{
				target.m_poison = values.poison.Value;
			}

			if (values.spirit != null)
			{
				target.m_spirit = values.spirit.Value;
			}

			if (values.nonPlayer != null)
			{
				target.m_nonPlayer = values.nonPlayer.Value;
			}
		}

		/// <summary>
		/// The null-stats check comes first so an attack slot the addition does not mention never
		/// causes the missing-slot warning; only a configured slot with no Attack on the item does.
		/// </summary>
		private static void ApplyAttack(Attack attack, AttackStats stats, string prefabName, string slot)
		{
			if (stats == null)
			{
				return;
			}

			if (attack == null)
			{
				Logger.LogWarning(prefabName + " has no " + slot + " to change, those settings will be ignored.");
				return;
			}

			if (stats.stamina != null)
			{
				attack.m_attackStamina = stats.stamina.Value;
			}

			if (stats.eitr != null)
			{
				attack.m_attackEitr = stats.eitr.Value;
			}

			if (stats.health != null)
			{
				attack.m_attackHealth = stats.health.Value;
			}

			if (stats.healthPercentage != null)
			{
				attack.m_attackHealthPercentage = stats.healthPercentage.Value;
			}

			if (stats.adrenaline != null)
			{
				attack.m_attackAdrenaline = stats.adrenaline.Value;
			}

			if (stats.useAdrenaline != null)
			{
				attack.m_attackUseAdrenaline = stats.useAdrenaline.Value;
			}

			if (stats.speedFactor != null)
			{
				attack.m_speedFactor = stats.speedFactor.Value;
			}

			if (stats.rotationSpeedFactor != null)
			{
				attack.m_speedFactorRotation = stats.rotationSpeedFactor.Value;
			}

			if (stats.damageMultiplier != null)
			{
				attack.m_damageMultiplier = stats.damageMultiplier.Value;
			}

			if (stats.forceMultiplier != null)
			{
				attack.m_forceMultiplier = stats.forceMultiplier.Value;
			}

			if (stats.staggerMultiplier != null)
			{
				attack.m_staggerMultiplier = stats.staggerMultiplier.Value;
			}

			if (stats.lastChainDamageMultiplier != null)
			{
				attack.m_lastChainDamageMultiplier = stats.lastChainDamageMultiplier.Value;
			}

			if (stats.damageMultiplierPerMissingHealth != null)
			{
				attack.m_damageMultiplierPerMissingHP = stats.damageMultiplierPerMissingHealth.Value;
			}

			if (stats.damageMultiplierByHealthMissing != null)
			{
				attack.m_damageMultiplierByTotalHealthMissing = stats.damageMultiplierByHealthMissing.Value;
			}

			if (stats.staminaReturnPerMissingHealth != null)
			{
				attack.m_staminaReturnPerMissingHP = stats.staminaReturnPerMissingHealth.Value;
			}

			if (stats.range != null)
			{
				attack.m_attackRange = stats.range.Value;
			}

			if (stats.height != null)
			{
				attack.m_attackHeight = stats.height.Value;
			}

			if (stats.angle != null)
			{
				attack.m_attackAngle = stats.angle.Value;
			}

			if (stats.rayWidth != null)
			{
				attack.m_attackRayWidth = stats.rayWidth.Value;
			}

			if (stats.multiHit != null)
			{
				attack.m_multiHit = stats.multiHit.Value;
			}

			if (stats.lowerDamagePerHit != null)
			{
				attack.m_lowerDamagePerHit = stats.lowerDamagePerHit.Value;
			}

			if (stats.hitTerrain != null)
			{
				attack.m_hitTerrain = stats.hitTerrain.Value;
			}

			if (stats.hitFriendly != null)
			{
				attack.m_hitFriendly = stats.hitFriendly.Value;
			}

			if (stats.hitThroughWalls != null)
			{
				attack.m_hitThroughWalls = stats.hitThroughWalls.Value;
			}

			if (stats.recoilPushback != null)
			{
				attack.m_recoilPushback = stats.recoilPushback.Value;
			}

			if (stats.selfDamage != null)
			{
				attack.m_selfDamage = stats.selfDamage.Value;
			}

			if (stats.consumeItem != null)
			{
				attack.m_consumeItem = stats.consumeItem.Value;
			}

			if (stats.raiseSkillAmount != null)
			{
				attack.m_raiseSkillAmount = stats.raiseSkillAmount.Value;
			}

			if (stats.startNoise != null)
			{
				attack.m_attackStartNoise = stats.startNoise.Value;
			}

			if (stats.hitNoise != null)
			{
				attack.m_attackHitNoise = stats.hitNoise.Value;
			}

			if (stats.spawnOnHitChance != null)
			{
				attack.m_spawnOnHitChance = stats.spawnOnHitChance.Value;
			}

			// Projectile tuning values are written here. The projectile prefab in the same block
			// is resolved in ApplyAttackReferences, where it is checked for a projectile
			// component. skillAccuracy in this block writes to the attack, not to the projectile.
			ProjectileStats projectile = stats.projectile;
			if (projectile != null)
			{
				if (projectile.velocity != null)
				{
					attack.m_projectileVel = projectile.velocity.Value;
				}

				if (projectile.velocityMin != null)
				{
					attack.m_projectileVelMin = projectile.velocityMin.Value;
				}

				if (projectile.accuracy != null)
				{
					attack.m_projectileAccuracy = projectile.accuracy.Value;
				}

				if (projectile.accuracyMin != null)
				{
					attack.m_projectileAccuracyMin = projectile.accuracyMin.Value;
				}

				if (projectile.skillAccuracy != null)
				{
					attack.m_skillAccuracy = projectile.skillAccuracy.Value;
				}

				if (projectile.count != null)
				{
					attack.m_projectiles = projectile.count.Value;
				}

				if (projectile.bursts != null)
				{
					attack.m_projectileBursts = projectile.bursts.Value;
				}

				if (projectile.burstInterval != null)
				{
					attack.m_burstInterval = projectile.burstInterval.Value;
				}

				if (projectile.launchAngle != null)
				{
					attack.m_launchAngle = projectile.launchAngle.Value;
				}
			}

			// A missing reload block leaves all three reload fields unchanged; within the block
			// each field is still optional.
			ReloadStats reload = stats.reload;
			if (reload != null)
			{
				if (reload.time != null)
				{
					attack.m_reloadTime = reload.time.Value;
				}

				if (reload.staminaDrain != null)
				{
					attack.m_reloadStaminaDrain = reload.staminaDrain.Value;
				}

				if (reload.eitrDrain != null)
				{
					attack.m_reloadEitrDrain = reload.eitrDrain.Value;
				}
			}

			// The draw block follows the same rule as reload: only set fields are written.
			DrawStats draw = stats.draw;
			if (draw != null)
			{
				if (draw.durationMin != null)
				{
					attack.m_drawDurationMin = draw.durationMin.Value;
				}

				if (draw.staminaDrain != null)
				{
					attack.m_drawStaminaDrain = draw.staminaDrain.Value;
				}

				if (draw.eitrDrain != null)
				{
					attack.m_drawEitrDrain = draw.eitrDrain.Value;
				}
			}
		}

		/// <summary>
		/// Wraps TryResolveSkill and turns a failure into null plus a warning, so ApplyWeapon keeps
		/// the item's current skill.
		/// </summary>
		private static Skills.SkillType? ResolveSkill(string configured, string prefabName)
		{
			if (TryResolveSkill(configured, out Skills.SkillType skill))
			{
				return skill;
			}

			Logger.LogWarning($"{prefabName} uses the skill {configured}, which does not exist. The item keeps its own skill.");
			return null;
		}

		internal static bool TryResolveSkill(string configured, out Skills.SkillType skill)
		{
			// Skills registered by another mod are looked up by their name rather than their type,
			// Jotunn keeps the mapping from the name given when creating the skill
			string name = configured.Trim();
			// The name is trimmed and parsed without regard to case, so " swords " and "Swords"
			// give the same result whenever the enum has that member.
			if (Enum.TryParse(name, true, out skill))
			{
				return true;
			}

			// Reached only when the name is not an enum member. Jotunn's SkillManager looks the
			// name up among skills registered through it, and null means the name is unknown there
			// as well.
			Skills.SkillDef def = SkillManager.Instance.GetSkill(name);
			if (def != null)
			{
				// The registered skill's enum value is used, so the item stores the same SkillType
				// the manager assigned when the skill was created.
				skill = def.m_skill;
				return true;
			}

			return false;
		}

		/// <summary>
		/// Armor, block and deflection values are written as given, with no range checks; each
		/// per-level field is independent of its base value.
		/// </summary>
		private static void ApplyArmor(ItemDrop.ItemData.SharedData shared, ItemAddition def)
		{
			ArmorStats values = def.armor;
			if (values == null)
			{
				return;
			}

			if (values.armor != null)
			{
				shared.m_armor = values.armor.Value;
			}

			if (values.armorPerLevel != null)
			{
				shared.m_armorPerLevel = values.armorPerLevel.Value;
			}

			if (values.blockPower != null)
			{
				shared.m_blockPower = values.blockPower.Value;
			}

			if (values.blockPowerPerLevel != null)
			{
				shared.m_blockPowerPerLevel = values.blockPowerPerLevel.Value;
			}

			if (values.deflectionForce != null)
			{
				shared.m_deflectionForce = values.deflectionForce.Value;
			}

			if (values.deflectionForcePerLevel != null)
			{
				shared.m_deflectionForcePerLevel = values.deflectionForcePerLevel.Value;
			}

			if (values.movementModifier != null)
			{
				shared.m_movementModifier = values.movementModifier.Value;
			}

			if (values.eitrRegenModifier != null)
			{
				shared.m_eitrRegenModifier = values.eitrRegenModifier.Value;
			}

			if (values.heatResistanceModifier != null)
			{
				shared.m_heatResistanceModifier = values.heatResistanceModifier.Value;
			}

			if (values.timedBlockBonus != null)
			{
				shared.m_timedBlockBonus = values.timedBlockBonus.Value;
			}

			if (values.perfectBlockStaminaRegen != null)
			{
				shared.m_perfectBlockStaminaRegen = values.perfectBlockStaminaRegen.Value;
			}

			if (values.buildBlockCharges != null)
			{
				shared.m_buildBlockCharges = values.buildBlockCharges.Value;
			}

			if (values.maxBlockCharges != null)
			{
				shared.m_maxBlockCharges = values.maxBlockCharges.Value;
			}

			if (values.blockChargeDecayTime != null)
			{
				shared.m_blockChargeDecayTime = values.blockChargeDecayTime.Value;
			}
		}

		/// <summary>
		/// Each stamina modifier is written as given when set; one that is not set keeps the item's
		/// current modifier.
		/// </summary>
		private static void ApplyStaminaModifiers(ItemDrop.ItemData.SharedData shared, ItemAddition def)
		{
			StaminaModifiers values = def.staminaModifiers;
			if (values == null)
			{
				return;
			}

			if (values.homeItems != null)
			{
				shared.m_homeItemsStaminaModifier = values.homeItems.Value;
			}

			if (values.jump != null)
			{
				shared.m_jumpStaminaModifier = values.jump.Value;
			}

			if (values.attack != null)
			{
				shared.m_attackStaminaModifier = values.attack.Value;
			}

			if (values.block != null)
			{
				shared.m_blockStaminaModifier = values.block.Value;
			}

			if (values.dodge != null)
			{
				shared.m_dodgeStaminaModifier = values.dodge.Value;
			}

			if (values.swim != null)
			{
				shared.m_swimStaminaModifier = values.swim.Value;
			}

			if (values.sneak != null)
			{
				shared.m_sneakStaminaModifier = values.sneak.Value;
			}

			if (values.run != null)
			{
				shared.m_runStaminaModifier = values.run.Value;
			}
		}

		/// <summary>
		/// Adrenaline values follow the same rule: only the values that are set are written.
		/// </summary>
		private static void ApplyAdrenaline(ItemDrop.ItemData.SharedData shared, ItemAddition def)
		{
			AdrenalineStats values = def.adrenaline;
			if (values == null)
			{
				return;
			}

			if (values.max != null)
			{
				shared.m_maxAdrenaline = values.max.Value;
			}

			if (values.block != null)
			{
				shared.m_blockAdrenaline = values.block.Value;
			}

			if (values.perfectBlock != null)
			{
				shared.m_perfectBlockAdrenaline = values.perfectBlock.Value;
			}
		}

		private static void ApplyResistances(ItemDrop.ItemData.SharedData shared, ItemAddition def)
		{
			// Whole-list replacement only. The original list is kept with the snapshot and put
			// back on removal
			if (def.resistances == null)
			{
				return;
			}

			// The item's list is replaced as a whole. An empty configured list, or one whose
			// entries are all rejected, leaves the item with no resistances at all.
			shared.m_damageModifiers = BuildResistances(def.resistances, def.prefab);
		}

		/// <summary>
		/// Turns a set of configured resistances into damage modifier pairs, leaving out the ones
		/// whose type cannot be used.
		/// </summary>
		internal static List<HitData.DamageModPair> BuildResistances(List<DamageResistance> resistances, string owner)
		{
			// Always returns a new list and never null. resistances must not be null, which the
			// caller checks. Entries keep their order and duplicates stay, so two Fire entries
			// both end up in the result.
			List<HitData.DamageModPair> resolved = new List<HitData.DamageModPair>();
			foreach (DamageResistance resistance in resistances)
			{
				// A null entry in the configured list is skipped without a warning.
				if (resistance == null)
				{
					continue;
				}

				// Only the eleven types in ResistableTypes pass; any other type is logged with
				// owner in the message and left out.
				if (!ResistableTypes.Contains(resistance.type))
				{
					Logger.LogWarning($"'{resistance.type}' is not a resistance type that {owner} can use, it will be ignored. " +
						"Use one of Blunt, Slash, Pierce, Chop, Pickaxe, Fire, Frost, Lightning, Poison, Spirit or NonPlayer.");
					continue;
				}

				// The modifier is copied exactly as configured, with no check of its value.
				resolved.Add(new HitData.DamageModPair
				{
					m_type = resistance.type,
					m_modifier = resistance.modifier,
				});
			}

			return resolved;
		}

		private static void ApplySetBonus(ItemDrop.ItemData.SharedData shared, ItemAddition def)
		{
			SetBonus values = def.setBonus;
			if (values == null)
			{
				return;
			}

			if (values.name != null)
			{
				// "none" in any case clears the set name; any other string, including one with
				// different case, becomes the set name as written. The set status effect is
				// resolved separately in ApplyReferences.
				shared.m_setName = string.Equals(values.name, ClearToken, StringComparison.OrdinalIgnoreCase) ? string.Empty : values.name;
			}

			if (values.size != null)
			{
				shared.m_setSize = values.size.Value;
			}
		}

		/// <summary>
		/// Resolves the addition's status effect and prefab references against the object DB and
		/// the loaded prefabs and assigns them. False when a reference could not be resolved.
		/// </summary>
		public static bool ApplyReferences(ItemDrop.ItemData.SharedData shared, ItemAddition def, bool warnOnMissing)
		{
			// Missing input counts as success, as it does in Apply.
			if (shared == null || def == null)
			{
				return true;
			}

			// Failures are collected rather than returned early, so one missing name does not stop
			// the remaining slots from being resolved and assigned.
			bool success = true;
			StatusEffect effect;
			bool assign;

			if (def.food != null)
			{
				// TryFindEffect has three outcomes: true with assign set (found, or cleared with
				// "none"), true without assign (not configured), and false (could not be
				// resolved). Only the first outcome writes the field.
				if (TryFindEffect(def.food.consumeStatusEffect, def.prefab, "consume", warnOnMissing, out effect, out assign))
				{
					if (assign)
					{
						shared.m_consumeStatusEffect = effect;
					}
				}
				else
				{
					success = false;
				}
			}

			ItemStatusEffects statusEffects = def.statusEffects;
			if (statusEffects != null)
			{
				if (TryFindEffect(statusEffects.equipped, def.prefab, "equipped", warnOnMissing, out effect, out assign))
				{
					if (assign)
					{
						shared.m_equipStatusEffect = effect;
					}
				}
				else
				{
					success = false;
				}

				if (TryFindEffect(statusEffects.onHit, def.prefab, "onHit", warnOnMissing, out effect, out assign))
				{
					if (assign)
					{
						shared.m_attackStatusEffect = effect;
					}
				}
				else
				{
					success = false;
				}

				// This chance is a plain number, so it is written even when the onHit effect
				// itself could not be found.
				if (statusEffects.onHitChance != null)
				{
					shared.m_attackStatusEffectChance = statusEffects.onHitChance.Value;
				}

				if (TryFindEffect(statusEffects.perfectBlock, def.prefab, "perfectBlock", warnOnMissing, out effect, out assign))
				{
					if (assign)
					{
						shared.m_perfectBlockStatusEffect = effect;
					}
				}
				else
				{
					success = false;
				}

				if (TryFindEffect(statusEffects.fullAdrenaline, def.prefab, "fullAdrenaline", warnOnMissing, out effect, out assign))
				{
					if (assign)
					{
						shared.m_fullAdrenalineSE = effect;
					}
				}
				else
				{
					success = false;
				}
			}

			if (def.setBonus != null)
			{
				if (TryFindEffect(def.setBonus.statusEffect, def.prefab, "setBonus", warnOnMissing, out effect, out assign))
				{
					if (assign)
					{
						shared.m_setStatusEffect = effect;
					}
				}
				else
				{
					success = false;
				}
			}

			// appendToolTip is checked on every definition, not only inside a group, and its
			// prefab has to carry an ItemDrop component.
			if (TryFindPrefab(def.appendToolTip, def.prefab, "appendToolTip", warnOnMissing, MustBeItem, out GameObject tooltipPrefab, out assign))
			{
				if (assign)
				{
					// "none" leaves tooltipPrefab null and so clears the field; otherwise
					// MustBeItem has already confirmed that the ItemDrop component exists.
					shared.m_appendToolTip = tooltipPrefab != null ? tooltipPrefab.GetComponent<ItemDrop>() : null;
				}
			}
			else
			{
				success = false;
			}

			WeaponStats weapon = def.weapon;
			if (weapon != null)
			{
				// Spawn prefabs must not be items. An item prefab is reported by MustNotBeItem and
				// left unassigned, without counting as a failure.
				if (TryFindPrefab(weapon.spawnOnHit, def.prefab, "weapon spawnOnHit", warnOnMissing, MustNotBeItem, out GameObject blast, out assign))
				{
					if (assign)
					{
						shared.m_spawnOnHit = blast;
					}
				}
				else
				{
					success = false;
				}

				if (TryFindPrefab(weapon.spawnOnHitTerrain, def.prefab, "weapon spawnOnHitTerrain", warnOnMissing, MustNotBeItem, out GameObject terrainBlast, out assign))
				{
					if (assign)
					{
						shared.m_spawnOnHitTerrain = terrainBlast;
					}
				}
				else
				{
					success = false;
				}

				// The compound &= evaluates the call on its right side every time, so the
				// secondary attack is resolved even after the primary attack failed. These
				// references are tried only when the definition has a weapon block.
				success &= ApplyAttackReferences(shared.m_attack, weapon.primaryAttack, def.prefab, "primaryAttack", warnOnMissing);
				success &= ApplyAttackReferences(shared.m_secondaryAttack, weapon.secondaryAttack, def.prefab, "secondaryAttack", warnOnMissing);
			}

			return success;
		}

		private static bool ApplyAttackReferences(Attack attack, AttackStats stats, string prefabName, string slot, bool warnOnMissing)
		{
			// A missing attack slot returns true without a warning, because ApplyAttack already
			// warned about a configured slot the item does not have.
			if (attack == null || stats == null)
			{
				return true;
			}

			bool success = true;

			if (TryFindPrefab(stats.spawnOnTrigger, prefabName, $"{slot} spawnOnTrigger", warnOnMissing, MustNotBeItem, out GameObject trigger, out bool assign))
			{
				if (assign)
				{
					attack.m_spawnOnTrigger = trigger;
				}
			}
			else
			{
				success = false;
			}

			if (TryFindPrefab(stats.spawnOnHit, prefabName, $"{slot} spawnOnHit", warnOnMissing, MustNotBeItem, out GameObject blast, out assign))
			{
				if (assign)
				{
					// This runs after ApplyAttack has written the attack's values in Apply, so the
					// chance checked below already includes the same definition's
					// spawnOnHitChance.
					attack.m_spawnOnHit = blast;

					// A spawnOnHit with a spawnOnHitChance of 0 is never spawned
					if (blast != null && attack.m_spawnOnHitChance <= 0f && warnOnMissing)
					{
						// Skipped when "none" clears the slot, because blast is then null. With
						// warnOnMissing false, the assignment still happens and only the warning
						// is left out.
						Logger.LogWarning($"{prefabName} sets a {slot} spawnOnHit but its spawnOnHitChance is 0, so it is never spawned. Set spawnOnHitChance as well, 1 is every hit.");
					}
				}
			}
			else
			{
				success = false;
			}

			// The projectile prefab is looked up only when the attack has a projectile block, and
			// it must carry an IProjectile component.
			if (stats.projectile != null)
			{
				if (TryFindPrefab(stats.projectile.prefab, prefabName, $"{slot} projectile", warnOnMissing, MustBeProjectile, out GameObject projectile, out assign))
				{
					if (assign)
					{
						attack.m_attackProjectile = projectile;
					}
				}
				else
				{
					success = false;
				}
			}

			return success;
		}

		/// <summary>
		/// These three checks give a reason phrase for an unfit prefab, or null when it fits, and
		/// TryFindPrefab puts that phrase into its warning.
		/// </summary>
		private static string MustBeItem(GameObject prefab)
		{
			return prefab.GetComponent<ItemDrop>() == null ? "is not an item" : null;
		}

		private static string MustNotBeItem(GameObject prefab)
		{
			// The opposite of MustBeItem: any prefab with an ItemDrop component is refused.
			return prefab.GetComponent<ItemDrop>() == null ? null : "is an item, which would be spawned as a free copy";
		}

		private static string MustBeProjectile(GameObject prefab)
		{
			// Unity's GetComponent accepts an interface type here, so any component implementing
			// IProjectile passes.
			return prefab.GetComponent<IProjectile>() == null ? "is not a projectile" : null;
		}

		private static bool TryFindEffect(string configured, string prefabName, string slot, bool warnOnMissing, out StatusEffect effect, out bool assign)
		{
			effect = null;
			assign = false;

			// Not configured: the slot keeps its current effect and nothing is logged.
			if (string.IsNullOrEmpty(configured))
			{
				return true;
			}

			// Clearing succeeds even when the object DB is not loaded, because no lookup is
			// needed.
			if (string.Equals(configured, ClearToken, StringComparison.OrdinalIgnoreCase))
			{
				assign = true;
				return true;
			}

			// If the DB is not ready, the result is a failure even when the name exists.
			// warnOnMissing controls only the log message, never the result, so a caller can retry
			// later without logging.
			if (ObjectDB.instance == null || ObjectDB.instance.m_StatusEffects == null)
			{
				if (warnOnMissing)
				{
					Logger.LogWarning($"Cannot resolve the {slot} status effect '{configured}' for {prefabName}, the object DB is not available.");
				}

				return false;
			}

			// A linear search that compares names exactly and with case, and takes the first
			// match; null entries in the DB list are skipped.
			StatusEffect found = ObjectDB.instance.m_StatusEffects.Find(se => se != null && se.name == configured);
			if (found == null)
			{
				if (warnOnMissing)
				{
					Logger.LogWarning($"The {slot} status effect '{configured}' referenced by {prefabName} could not be found. Names are case sensitive, " +
						"RM_StatusEffects_PrintAll lists the ones that exist and StatusEffects.yaml can add new ones.");
				}

				return false;
			}

			effect = found;
			assign = true;
			return true;
		}

		/// <summary>
		/// Finds a prefab by name and checks it fits its slot (unfit returns the reason, or null).
		/// An unfit prefab is left as it is rather than assigned.
		/// </summary>
		private static bool TryFindPrefab(string configured, string prefabName, string slot, bool warnOnMissing, Func<GameObject, string> unfit, out GameObject prefab, out bool assign)
		{
			// Returns the same three outcomes as TryFindEffect, plus a fourth: a prefab that
			// exists but fails its check.
			prefab = null;
			assign = false;

			if (string.IsNullOrEmpty(configured))
			{
				return true;
			}

			if (string.Equals(configured, ClearToken, StringComparison.OrdinalIgnoreCase))
			{
				assign = true;
				return true;
			}

			// The lookup goes through Jotunn's PrefabManager by exact name; an unknown name gives
			// null.
			GameObject found = PrefabManager.Instance.GetPrefab(configured);
			if (found == null)
			{
				if (warnOnMissing)
				{
					Logger.LogWarning($"The {slot} prefab '{configured}' referenced by {prefabName} could not be found. Prefab names are case sensitive.");
				}

				return false;
			}

			// An unfit prefab is not a failure. The call returns true with assign false, and this
			// warning is logged whatever warnOnMissing says. For example, an item prefab named as
			// spawnOnHit logs "is an item…" and m_spawnOnHit keeps its old value.
			string problem = unfit(found);
			if (problem != null)
			{
				Logger.LogWarning($"The {slot} prefab '{configured}' referenced by {prefabName} {problem}, so it is left as it is.");
				return true;
			}

			prefab = found;
			assign = true;
			return true;
		}

		/// <summary>
		/// The shared data values an addition can change, as they were before it, so they can be
		/// written back.
		/// </summary>
		private class Snapshot
		{
			// General
			private string name;
			private string description;
			private float weight;
			private int maxStackSize;
			private int value;
			private bool teleportable;
			private float equipDuration;
			private bool questItem;
			/// <summary>
			/// Reference fields such as this ItemDrop, the GameObjects and the status effects store
			/// the same objects, so a restore puts back those same instances.
			/// </summary>
			private ItemDrop appendToolTip;

			// Quality
			private int maxQuality;
			private float scaleWeightByQuality;
			private float upgradeChance;
			private float breakChance;
			private int successUpgradeSteps;
			private float breakReturnIngredientsAmount;

			// Durability
			private bool useDurability;
			private float maxDurability;
			private float durabilityPerLevel;
			private float useDurabilityDrain;
			private float durabilityDrain;
			private bool canBeRepaired;
			private bool destroyBroken;

			// Food
			private float food;
			private float foodStamina;
			private float foodEitr;
			private float foodBurnTime;
			private float foodRegen;
			private float foodEatAnimTime;
			private bool isDrink;

			// Weapon
			private HitData.DamageTypes damages;
			private HitData.DamageTypes damagesPerLevel;
			private float attackForce;
			private float backstabBonus;
			private int toolTier;
			private Skills.SkillType skillType;
			private string ammoType;
			private bool dodgeable;
			private bool blockable;
			private short hitVariant;
			private GameObject spawnOnHit;
			private GameObject spawnOnHitTerrain;
			/// <summary>
			/// Both attack fields stay null until CaptureAttacks runs; WriteTo then skips them, so
			/// the item's attacks keep whatever they hold.
			/// </summary>
			private AttackValues attack;
			private AttackValues secondaryAttack;

			// Armor
			private float armor;
			private float armorPerLevel;
			private float blockPower;
			private float blockPowerPerLevel;
			private float deflectionForce;
			private float deflectionForcePerLevel;
			private float movementModifier;
			private float eitrRegenModifier;
			private float heatResistanceModifier;
			private float timedBlockBonus;
			private float perfectBlockStaminaRegen;
			private bool buildBlockCharges;
			private int maxBlockCharges;
			private float blockChargeDecayTime;

			// Resistances
			private List<HitData.DamageModPair> damageModifiers;

			// Stamina modifiers
			private float homeItemsStaminaModifier;
			private float jumpStaminaModifier;
			private float attackStaminaModifier;
			private float blockStaminaModifier;
			private float dodgeStaminaModifier;
			private float swimStaminaModifier;
			private float sneakStaminaModifier;
			private float runStaminaModifier;

			// Adrenaline
			private float maxAdrenaline;
			private float blockAdrenaline;
			private float perfectBlockAdrenaline;

			// Status effects
			private StatusEffect consumeStatusEffect;
			private StatusEffect equipStatusEffect;
			private StatusEffect attackStatusEffect;
			private float attackStatusEffectChance;
			private StatusEffect perfectBlockStatusEffect;
			private StatusEffect fullAdrenalineStatusEffect;

			// Set bonus
			private string setName;
			private int setSize;
			private StatusEffect setStatusEffect;

			/// <summary>
			/// Reads every stored field except the attacks. The resistance list is copied into a
			/// new list, so the snapshot does not share that list with the item.
			/// </summary>
			public static Snapshot From(ItemDrop.ItemData.SharedData shared)
			{
				return new Snapshot
				{
					name = shared.m_name,
					description = shared.m_description,
					weight = shared.m_weight,
					maxStackSize = shared.m_maxStackSize,
					value = shared.m_value,
					teleportable = shared.m_teleportable,
					equipDuration = shared.m_equipDuration,
					questItem = shared.m_questItem,
					appendToolTip = shared.m_appendToolTip,

					maxQuality = shared.m_maxQuality,
					scaleWeightByQuality = shared.m_scaleWeightByQuality,
					upgradeChance = shared.m_upgradeChance,
					breakChance = shared.m_breakChance,
					successUpgradeSteps = shared.m_successUpgradeSteps,
					breakReturnIngredientsAmount = shared.m_breakReturnIngreientsAmount,

					useDurability = shared.m_useDurability,
					maxDurability = shared.m_maxDurability,
					durabilityPerLevel = shared.m_durabilityPerLevel,
					useDurabilityDrain = shared.m_useDurabilityDrain,
					durabilityDrain = shared.m_durabilityDrain,
					canBeRepaired = shared.m_canBeReparied,
					destroyBroken = shared.m_destroyBroken,

					food = shared.m_food,
					foodStamina = shared.m_foodStamina,
					foodEitr = shared.m_foodEitr,
					foodBurnTime = shared.m_foodBurnTime,
					foodRegen = shared.m_foodRegen,
					foodEatAnimTime = shared.m_foodEatAnimTime,
					isDrink = shared.m_isDrink,

					damages = shared.m_damages,
					damagesPerLevel = shared.m_damagesPerLevel,
					attackForce = shared.m_attackForce,
					backstabBonus = shared.m_backstabBonus,
					toolTier = shared.m_toolTier,
					skillType = shared.m_skillType,
					ammoType = shared.m_ammoType,
					dodgeable = shared.m_dodgeable,
					blockable = shared.m_blockable,
					hitVariant = shared.m_hitVariant,
					spawnOnHit = shared.m_spawnOnHit,
					spawnOnHitTerrain = shared.m_spawnOnHitTerrain,

					armor = shared.m_armor,
					armorPerLevel = shared.m_armorPerLevel,
					blockPower = shared.m_blockPower,
					blockPowerPerLevel = shared.m_blockPowerPerLevel,
					deflectionForce = shared.m_deflectionForce,
					deflectionForcePerLevel = shared.m_deflectionForcePerLevel,
					movementModifier = shared.m_movementModifier,
					eitrRegenModifier = shared.m_eitrRegenModifier,
					heatResistanceModifier = shared.m_heatResistanceModifier,
					timedBlockBonus = shared.m_timedBlockBonus,
					perfectBlockStaminaRegen = shared.m_perfectBlockStaminaRegen,
					buildBlockCharges = shared.m_buildBlockCharges,
					maxBlockCharges = shared.m_maxBlockCharges,
					blockChargeDecayTime = shared.m_blockChargeDecayTime,

					damageModifiers = shared.m_damageModifiers == null ? null : new List<HitData.DamageModPair>(shared.m_damageModifiers),

					homeItemsStaminaModifier = shared.m_homeItemsStaminaModifier,
					jumpStaminaModifier = shared.m_jumpStaminaModifier,
					attackStaminaModifier = shared.m_attackStaminaModifier,
					blockStaminaModifier = shared.m_blockStaminaModifier,
					dodgeStaminaModifier = shared.m_dodgeStaminaModifier,
					swimStaminaModifier = shared.m_swimStaminaModifier,
					sneakStaminaModifier = shared.m_sneakStaminaModifier,
					runStaminaModifier = shared.m_runStaminaModifier,

					maxAdrenaline = shared.m_maxAdrenaline,
					blockAdrenaline = shared.m_blockAdrenaline,
					perfectBlockAdrenaline = shared.m_perfectBlockAdrenaline,

					consumeStatusEffect = shared.m_consumeStatusEffect,
					equipStatusEffect = shared.m_equipStatusEffect,
					attackStatusEffect = shared.m_attackStatusEffect,
					attackStatusEffectChance = shared.m_attackStatusEffectChance,
					perfectBlockStatusEffect = shared.m_perfectBlockStatusEffect,
					fullAdrenalineStatusEffect = shared.m_fullAdrenalineSE,

					setName = shared.m_setName,
					setSize = shared.m_setSize,
					setStatusEffect = shared.m_setStatusEffect,
				};
			}

			/// <summary>
			/// Writes every stored field back, overwriting any value an addition set on them,
			/// including fields that no addition ever touched.
			/// </summary>
			public void WriteTo(ItemDrop.ItemData.SharedData shared)
			{
				shared.m_name = name;
				shared.m_description = description;
				shared.m_weight = weight;
				shared.m_maxStackSize = maxStackSize;
				shared.m_value = value;
				shared.m_teleportable = teleportable;
				shared.m_equipDuration = equipDuration;
				shared.m_questItem = questItem;
				shared.m_appendToolTip = appendToolTip;

				shared.m_maxQuality = maxQuality;
				shared.m_scaleWeightByQuality = scaleWeightByQuality;
				shared.m_upgradeChance = upgradeChance;
				shared.m_breakChance = breakChance;
				shared.m_successUpgradeSteps = successUpgradeSteps;
				shared.m_breakReturnIngreientsAmount = breakReturnIngredientsAmount;

				shared.m_useDurability = useDurability;
				shared.m_maxDurability = maxDurability;
				shared.m_durabilityPerLevel = durabilityPerLevel;
				shared.m_useDurabilityDrain = useDurabilityDrain;
				shared.m_durabilityDrain = durabilityDrain;
				shared.m_canBeReparied = canBeRepaired;
				shared.m_destroyBroken = destroyBroken;

				shared.m_food = food;
				shared.m_foodStamina = foodStamina;
				shared.m_foodEitr = foodEitr;
				shared.m_foodBurnTime = foodBurnTime;
				shared.m_foodRegen = foodRegen;
				shared.m_foodEatAnimTime = foodEatAnimTime;
				shared.m_isDrink = isDrink;

				shared.m_damages = damages;
				shared.m_damagesPerLevel = damagesPerLevel;
				shared.m_attackForce = attackForce;
				shared.m_backstabBonus = backstabBonus;
				shared.m_toolTier = toolTier;
				shared.m_skillType = skillType;
				shared.m_ammoType = ammoType;
				shared.m_dodgeable = dodgeable;
				shared.m_blockable = blockable;
				shared.m_hitVariant = hitVariant;
				shared.m_spawnOnHit = spawnOnHit;
				shared.m_spawnOnHitTerrain = spawnOnHitTerrain;
				// An attack is restored only if it was captured; for a slot never captured, or one
				// the item lacks, nothing changes.
				attack?.WriteTo(shared.m_attack);
				secondaryAttack?.WriteTo(shared.m_secondaryAttack);

				shared.m_armor = armor;
				shared.m_armorPerLevel = armorPerLevel;
				shared.m_blockPower = blockPower;
				shared.m_blockPowerPerLevel = blockPowerPerLevel;
				shared.m_deflectionForce = deflectionForce;
				shared.m_deflectionForcePerLevel = deflectionForcePerLevel;
				shared.m_movementModifier = movementModifier;
				shared.m_eitrRegenModifier = eitrRegenModifier;
				shared.m_heatResistanceModifier = heatResistanceModifier;
				shared.m_timedBlockBonus = timedBlockBonus;
				shared.m_perfectBlockStaminaRegen = perfectBlockStaminaRegen;
				shared.m_buildBlockCharges = buildBlockCharges;
				shared.m_maxBlockCharges = maxBlockCharges;
				shared.m_blockChargeDecayTime = blockChargeDecayTime;

				// Gives the item a fresh copy, so later changes to the item's list cannot reach
				// the snapshot, and each repeated restore starts from the same values.
				shared.m_damageModifiers = damageModifiers == null ? null : new List<HitData.DamageModPair>(damageModifiers);

				shared.m_homeItemsStaminaModifier = homeItemsStaminaModifier;
				shared.m_jumpStaminaModifier = jumpStaminaModifier;
				shared.m_attackStaminaModifier = attackStaminaModifier;
				shared.m_blockStaminaModifier = blockStaminaModifier;
				shared.m_dodgeStaminaModifier = dodgeStaminaModifier;
				shared.m_swimStaminaModifier = swimStaminaModifier;
				shared.m_sneakStaminaModifier = sneakStaminaModifier;
				shared.m_runStaminaModifier = runStaminaModifier;

				shared.m_maxAdrenaline = maxAdrenaline;
				shared.m_blockAdrenaline = blockAdrenaline;
				shared.m_perfectBlockAdrenaline = perfectBlockAdrenaline;

				shared.m_consumeStatusEffect = consumeStatusEffect;
				shared.m_equipStatusEffect = equipStatusEffect;
				shared.m_attackStatusEffect = attackStatusEffect;
				shared.m_attackStatusEffectChance = attackStatusEffectChance;
				shared.m_perfectBlockStatusEffect = perfectBlockStatusEffect;
				shared.m_fullAdrenalineSE = fullAdrenalineStatusEffect;

				shared.m_setName = setName;
				shared.m_setSize = setSize;
				shared.m_setStatusEffect = setStatusEffect;
			}

			/// <summary>
			/// Each slot is filled at most once and only from an attack that exists, so calling
			/// this again after an addition has run keeps the values seen first.
			/// </summary>
			public void CaptureAttacks(ItemDrop.ItemData.SharedData shared)
			{
				if (attack == null && shared.m_attack != null)
				{
					attack = AttackValues.From(shared.m_attack);
				}

				if (secondaryAttack == null && shared.m_secondaryAttack != null)
				{
					secondaryAttack = AttackValues.From(shared.m_secondaryAttack);
				}
			}
		}

		/// <summary>
		/// Stores the Attack fields that ApplyAttack and ApplyAttackReferences can write, so that a
		/// restore can put one attack back.
		/// </summary>
		private class AttackValues
		{
			// Attack
			private float stamina;
			private float eitr;
			private float health;
			private float healthPercentage;
			private float adrenaline;
			private float useAdrenaline;
			private float speedFactor;
			private float rotationSpeedFactor;
			private float damageMultiplier;
			private float forceMultiplier;
			private float staggerMultiplier;
			private float lastChainDamageMultiplier;
			private float damageMultiplierPerMissingHealth;
			private float damageMultiplierByHealthMissing;
			private float staminaReturnPerMissingHealth;

			// Hit
			private float range;
			private float height;
			private float angle;
			private float rayWidth;
			private bool multiHit;
			private bool lowerDamagePerHit;
			private bool hitTerrain;
			private bool hitFriendly;
			private bool hitThroughWalls;

			// Feel
			private bool consumeItem;
			private bool skillAccuracy;
			private float recoilPushback;
			private float raiseSkillAmount;
			private float startNoise;
			private float hitNoise;
			private float spawnOnHitChance;
			private int selfDamage;

			// Projectile
			private int projectiles;
			private int projectileBursts;
			private GameObject spawnOnTrigger;
			private GameObject spawnOnHit;
			private GameObject projectile;
			private float projectileVelocity;
			private float projectileVelocityMin;
			private float projectileAccuracy;
			private float projectileAccuracyMin;
			private float burstInterval;
			private float launchAngle;

			// Reload
			private float reloadTime;
			private float reloadStaminaDrain;
			private float reloadEitrDrain;

			// Draw
			private float drawDurationMin;
			private float drawStaminaDrain;
			private float drawEitrDrain;

			/// <summary>
			/// A plain field-by-field copy; the spawn and projectile GameObjects keep their
			/// references and are not duplicated.
			/// </summary>
			public static AttackValues From(Attack a)
			{
				return new AttackValues
				{
					stamina = a.m_attackStamina,
					eitr = a.m_attackEitr,
					health = a.m_attackHealth,
					healthPercentage = a.m_attackHealthPercentage,
					adrenaline = a.m_attackAdrenaline,
					useAdrenaline = a.m_attackUseAdrenaline,
					speedFactor = a.m_speedFactor,
					rotationSpeedFactor = a.m_speedFactorRotation,
					damageMultiplier = a.m_damageMultiplier,
					forceMultiplier = a.m_forceMultiplier,
					staggerMultiplier = a.m_staggerMultiplier,
					lastChainDamageMultiplier = a.m_lastChainDamageMultiplier,
					damageMultiplierPerMissingHealth = a.m_damageMultiplierPerMissingHP,
					damageMultiplierByHealthMissing = a.m_damageMultiplierByTotalHealthMissing,
					staminaReturnPerMissingHealth = a.m_staminaReturnPerMissingHP,
					range = a.m_attackRange,
					height = a.m_attackHeight,
					angle = a.m_attackAngle,
					rayWidth = a.m_attackRayWidth,
					multiHit = a.m_multiHit,
					lowerDamagePerHit = a.m_lowerDamagePerHit,
					hitTerrain = a.m_hitTerrain,
					hitFriendly = a.m_hitFriendly,
					hitThroughWalls = a.m_hitThroughWalls,
					consumeItem = a.m_consumeItem,
					skillAccuracy = a.m_skillAccuracy,
					recoilPushback = a.m_recoilPushback,
					raiseSkillAmount = a.m_raiseSkillAmount,
					startNoise = a.m_attackStartNoise,
					hitNoise = a.m_attackHitNoise,
					spawnOnHitChance = a.m_spawnOnHitChance,
					selfDamage = a.m_selfDamage,
					projectiles = a.m_projectiles,
					projectileBursts = a.m_projectileBursts,
					spawnOnTrigger = a.m_spawnOnTrigger,
					spawnOnHit = a.m_spawnOnHit,
					projectile = a.m_attackProjectile,
					projectileVelocity = a.m_projectileVel,
					projectileVelocityMin = a.m_projectileVelMin,
					projectileAccuracy = a.m_projectileAccuracy,
					projectileAccuracyMin = a.m_projectileAccuracyMin,
					burstInterval = a.m_burstInterval,
					launchAngle = a.m_launchAngle,
					reloadTime = a.m_reloadTime,
					reloadStaminaDrain = a.m_reloadStaminaDrain,
					reloadEitrDrain = a.m_reloadEitrDrain,
					drawDurationMin = a.m_drawDurationMin,
					drawStaminaDrain = a.m_drawStaminaDrain,
					drawEitrDrain = a.m_drawEitrDrain,
				};
			}

			/// <summary>
			/// A null attack is ignored, which covers an item that lost an attack slot after
			/// capture; otherwise every stored value is written back.
			/// </summary>
			public void WriteTo(Attack a)
			{
				if (a == null)
				{
					return;
				}

				a.m_attackStamina = stamina;
				a.m_attackEitr = eitr;
				a.m_attackHealth = health;
				a.m_attackHealthPercentage = healthPercentage;
				a.m_attackAdrenaline = adrenaline;
				a.m_attackUseAdrenaline = useAdrenaline;
				a.m_speedFactor = speedFactor;
				a.m_speedFactorRotation = rotationSpeedFactor;
				a.m_damageMultiplier = damageMultiplier;
				a.m_forceMultiplier = forceMultiplier;
				a.m_staggerMultiplier = staggerMultiplier;
				a.m_lastChainDamageMultiplier = lastChainDamageMultiplier;
				a.m_damageMultiplierPerMissingHP = damageMultiplierPerMissingHealth;
				a.m_damageMultiplierByTotalHealthMissing = damageMultiplierByHealthMissing;
				a.m_staminaReturnPerMissingHP = staminaReturnPerMissingHealth;
				a.m_attackRange = range;
				a.m_attackHeight = height;
				a.m_attackAngle = angle;
				a.m_attackRayWidth = rayWidth;
				a.m_multiHit = multiHit;
				a.m_lowerDamagePerHit = lowerDamagePerHit;
				a.m_hitTerrain = hitTerrain;
				a.m_hitFriendly = hitFriendly;
				a.m_hitThroughWalls = hitThroughWalls;
				a.m_consumeItem = consumeItem;
				a.m_skillAccuracy = skillAccuracy;
				a.m_recoilPushback = recoilPushback;
				a.m_raiseSkillAmount = raiseSkillAmount;
				a.m_attackStartNoise = startNoise;
				a.m_attackHitNoise = hitNoise;
				a.m_spawnOnHitChance = spawnOnHitChance;
				a.m_selfDamage = selfDamage;
				a.m_projectiles = projectiles;
				a.m_projectileBursts = projectileBursts;
				a.m_spawnOnTrigger = spawnOnTrigger;
				a.m_spawnOnHit = spawnOnHit;
				a.m_attackProjectile = projectile;
				a.m_projectileVel = projectileVelocity;
				a.m_projectileVelMin = projectileVelocityMin;
				a.m_projectileAccuracy = projectileAccuracy;
				a.m_projectileAccuracyMin = projectileAccuracyMin;
				a.m_burstInterval = burstInterval;
				a.m_launchAngle = launchAngle;
				a.m_reloadTime = reloadTime;
				a.m_reloadStaminaDrain = reloadStaminaDrain;
				a.m_reloadEitrDrain = reloadEitrDrain;
				a.m_drawDurationMin = drawDurationMin;
				a.m_drawStaminaDrain = drawStaminaDrain;
				a.m_drawEitrDrain = drawEitrDrain;
			}
		}
	}
}
