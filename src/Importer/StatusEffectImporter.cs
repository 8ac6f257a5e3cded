using System.Collections.Generic;
using System.Linq;
using RecipeManager.Common;
using RecipeManager.Common.DataObjects;
using UnityEngine;

namespace RecipeManager.Importer;

/// <summary>
/// A WackysDatabase Wacky_StatusEffects.yaml.
///
/// <para>
/// Its <c>Name</c> is the prefab of the game's effect it changes, or the name of the effect it creates. An effect that does not
/// exist yet, or was already created, is created as a copy of <c>ClonedSE</c>, or of <see cref="DefaultClone"/> when it names
/// none. An effect that exists is updated, and its <c>ClonedSE</c> is not used.
/// </para>
///
/// <para>
/// Values the game's effect already has are left out. A resistance of the Water type is not imported, and a type that is not in
/// <see cref="ItemAttributes.ResistableTypes"/> is left out with a warning.
/// </para>
/// </summary>
internal static class StatusEffectImporter
{
	/// <summary>
	/// The reason the report gives for each key that cannot be imported, passed to
	/// WackyImporter.ReasonFor when the file's leftover keys are collected.
	/// </summary>
	private static readonly Dictionary<string, string> Reasons = new()
	{
		["ReapplyCooldown"] = WackyImporter.NeedsPatch,
		["EndingStatusEffect"] = "starting another effect when this one ends needs a game patch that RecipeManager does not have",
		["StartEffect_PLUS"] = WackyImporter.Visual,
		["StopEffect_PLUS"] = WackyImporter.Visual,
		["SeShield"] = OtherKinds,
		["SePoison"] = OtherKinds,
		["SeFrost"] = OtherKinds,
		["IconName"] = "WackysDatabase's dumps only note the icon here, CustomIcon is what changes it",
		["RepeatInterval"] = "WackysDatabase reads this but never applies it",
		["m_tickTimer"] = RunningState,
		["m_healthOverTimeTimer"] = RunningState,
		["m_healthOverTimeTicks"] = RunningState,
		["m_healthOverTimeTickHP"] = RunningState
	};

	/// <summary>The field on the game's effect that a yaml key is compared with, where the two names differ.</summary>
	private static readonly Dictionary<string, string> FieldNames = new()
	{
		["Status_m_name"] = "m_name",
		["Category"] = "m_category",
		["FlashIcon"] = "m_flashIcon",
		["CooldownIcon"] = "m_cooldownIcon",
		["Hidden"] = "m_hidden",
		["Tooltip"] = "m_tooltip",
		["Attributes"] = "m_attributes",
		["StartMessageLoc"] = "m_startMessageType",
		["StartMessage"] = "m_startMessage",
		["StopMessageLoc"] = "m_stopMessageType",
		["StopMessage"] = "m_stopMessage",
		["RepeatMessageLoc"] = "m_repeatMessageType",
		["RepeatMessage"] = "m_repeatMessage",
		["RepeatInterval"] = "m_repeatInterval",
		["TimeToLive"] = "m_ttl",
		["Cooldown"] = "m_cooldown",
		["ActivationAnimation"] = "m_activationAnimation",

		// misspellings of SE_Stats' fields, taken as their fields
		["m_heatlhUpFront"] = "m_healthUpFront",
		["m_armorAdd"] = "m_addArmor",
		["m_staggerTimeBlockBonus"] = "m_timedBlockBonus"
	};

	/// <summary>The game effect a new one copies when the file names no <c>ClonedSE</c>.</summary>
	internal const string DefaultClone = "SetEffect_TrollArmor";

	private const string RunningState = "this is the effect's running state, not a setting";
	private const string OtherKinds = "shield, poison and frost effects are not part of RecipeManager's status effects";

	/// <summary>The keys of <c>m_percentDamageModifiers</c>, in the order they are read.</summary>
	private static readonly string[] DamageKeys =
	{
		"m_damage", "m_blunt", "m_slash", "m_pierce", "m_chop", "m_pickaxe",
		"m_fire", "m_frost", "m_lightning", "m_poison", "m_spirit", "m_nonPlayer"
	};

	/// <summary>
	/// The file's reads against the effect it changes, if the game has one, and against the effect it copies otherwise.
	/// </summary>
	internal static void Import(WackyImporter ctx, WackyFile file)
	{
		var result = ctx.Report.Add(file);
		var node = ctx.Parse(file, result);
		if (node == null) return;

		var name = node.Str("Name")?.Trim();
		if(string.IsNullOrEmpty(name))
		{
			result.Skipped = "it has no Name";
			return;
		}
		else node.Converted.Add("Name -> prefab: " + name);

		var instance = WackyImporter.FindEffect(name);
		var cloneName = node.Str("ClonedSE")?.Trim();

		// An effect that StatusEffectUpdater reports as created is handled as new even when
		// FindEffect finds it, so its definition stays an Add and is never a Modify.
		var alreadyCreated = StatusEffectUpdater.IsCreated(name);
		// with WackysDatabase running, an existing effect that names a ClonedSE may be one it created, so it is taken as new
		var createNew = instance == null || alreadyCreated || ctx.WackyDBLoaded && !string.IsNullOrEmpty(cloneName);

		var def = new StatusEffectDefinition
		{
			action = createNew ? StatusEffectAction.Add : StatusEffectAction.Modify,
			prefab = name
		};

		if(createNew)
		{
			// Only the WackysDatabase part of createNew reaches here with an existing effect that
			// was not created, so the warning names that case.
			if(instance != null && !alreadyCreated)
				result.Warnings.Add("WackysDatabase is running, so whether " + name + " is new could not be told. It was taken as new because it names a ClonedSE");

			if(string.IsNullOrEmpty(cloneName))
			{
				cloneName = DefaultClone;
				result.Warnings.Add("it names no ClonedSE, so like WackysDatabase the new effect copies " + DefaultClone);
			}
			else node.Converted.Add("ClonedSE -> clonedFrom");

			def.clonedFrom = cloneName;

			var clone = WackyImporter.FindEffect(cloneName);
			// CreatedEffects holds effects that files imported earlier in this run create, so
			// copying one of them gives no warning. A file imported later than the copy still
			// warns.
			if(clone == null && !ctx.CreatedEffects.Contains(cloneName))
				result.Warnings.Add("no status effect named " + cloneName + " exists in this game to copy");

			// an effect that was itself created is no baseline to compare with
			instance = StatusEffectUpdater.IsCreated(cloneName) ? null : clone;

			result.Warnings.Add("WackysDatabase's copy has none of the visual start and stop effects of " + cloneName + ", RecipeManager's copy keeps them");
			// Recorded so that a later file that copies this name does not warn that it is
			// missing.
			ctx.CreatedEffects.Add(name);
		}
		else if(!string.IsNullOrEmpty(cloneName))
		{
			// "ClonedSE" on a file that changes an effect the game already has
			node.Use("ClonedSE", "not used, " + name + " already exists and WackysDatabase changes it instead of copying " + cloneName);
		}

		// compare with the original of the effect where one was kept, the copy is destroyed once the reads are done
		var reference = StatusEffectUpdater.OriginalCopy(instance);
		if(reference != null) instance = reference;
		var read = new Reader(ctx, instance);

		def.name = read.Str(node, "Status_m_name", "name");
		def.tooltip = StatusEffectAttributes.WithoutBonusLines(read.Str(node, "Tooltip", "tooltip"));
		def.category = read.Str(node, "Category", "category");
		def.flashIcon = read.Bool(node, "FlashIcon", "flashIcon");
		def.cooldownIcon = read.Bool(node, "CooldownIcon", "cooldownIcon");
		def.hidden = read.Bool(node, "Hidden", "hidden");
		def.attributes = read.Enum<StatusEffect.StatusAttribute>(node, "Attributes", "attributes");
		def.duration = read.Float(node, "TimeToLive", "duration");
		def.cooldown = read.Float(node, "Cooldown", "cooldown");
		def.activationAnimation = read.Str(node, "ActivationAnimation", "activationAnimation");
		def.messages = Messages(read, node);

		// These three are not read through Reader, so they are kept even when they equal the
		// baseline's values.
		def.maxHealth = node.Float("AddHP", "maxHealth");
		def.maxStamina = node.Float("AddStamina", "maxStamina");
		def.maxEitr = node.Float("AddEitr", "maxEitr");

		ctx.QueueIcon(node, "CustomIcon", name, result);

		// With no baseline, because the effect was not found or copies a created one, SeData is
		// still read.
		if(instance != null && instance is not SE_Stats) node.Drop("SeData", instance.name + " is a " + instance.GetType().Name + ", which has none of these stats, so WackysDatabase changes nothing with them either");
		else
		{
			var stats = node.Child("SeData");
			if(stats != null) Stats(read, stats, def, result);
		}

		// This runs while the baseline still exists, because read.Same, passed here, compares
		// against it. That baseline may be the original copy.
		ImportReport.Collect(result, node, key => WackyImporter.ReasonFor(Reasons, key), read.Same);

		// The original copy is destroyed only after Collect, since the comparisons go through it
		// up to then.
		if(reference != null) Object.Destroy(reference);

		// The keys already registered are passed in, so the new id is chosen against them.
		var id = ctx.NewKey("se", name, StatusEffectUpdater.Definitions.Keys);
		ctx.StatusEffects.Add(id, def);

		result.Targets.Add(id + " (" + def.action + ") in Wacky_StatusEffects.yaml");
	}

	/// <summary>The three messages, or nothing when none is set.</summary>
	private static StatusEffectMessages Messages(Reader read, WackyNode node)
	{
		var messages = new StatusEffectMessages
		{
			start = read.Str(node, "StartMessage", "messages.start"),
			startType = read.Enum<MessageHud.MessageType>(node, "StartMessageLoc", "messages.startType"),
			stop = read.Str(node, "StopMessage", "messages.stop"),
			stopType = read.Enum<MessageHud.MessageType>(node, "StopMessageLoc", "messages.stopType"),
			repeat = read.Str(node, "RepeatMessage", "messages.repeat"),
			repeatType = read.Enum<MessageHud.MessageType>(node, "RepeatMessageLoc", "messages.repeatType")
		};

		// All six are null when every message key is absent or equals the baseline. In that case
		// the definition gets no messages entry rather than an empty one.
		return messages.start is null && messages.startType is null && messages.stop is null && messages.stopType is null
			   && messages.repeat is null && messages.repeatType is null
			   ? null
			   : messages;
	}

	/// <summary>
	/// Each group is set on the definition only when at least one of its values was read. An absent
	/// or unchanged group therefore leaves its field null.
	/// </summary>
	private static void Stats(Reader read, WackyNode s, StatusEffectDefinition def, ImportReport.FileResult result)
	{
		// m_heatlhUpFront is WackysDatabase's key as spelled. Same maps it to m_healthUpFront
		// through FieldNames, and it maps m_armorAdd and m_staggerTimeBlockBonus the same way.
		var health = new HealthEffect
		{
			upFront = read.Float(s, "m_heatlhUpFront", "health.upFront"),
			perTick = read.Float(s, "m_healthPerTick", "health.perTick"),
			tickInterval = read.Float(s, "m_tickInterval", "health.tickInterval"),
			minHealthPercentage = read.Float(s, "m_healthPerTickMinHealthPercentage", "health.minHealthPercentage"),
			overTime = read.Float(s, "m_healthOverTime", "health.overTime"),
			overTimeDuration = read.Float(s, "m_healthOverTimeDuration", "health.overTimeDuration"),
			overTimeInterval = read.Float(s, "m_healthOverTimeInterval", "health.overTimeInterval"),
			regenMultiplier = read.Float(s, "m_healthRegenMultiplier", "health.regenMultiplier")
		};
		if(Any(health.upFront, health.perTick, health.tickInterval, health.minHealthPercentage, health.overTime, health.overTimeDuration, health.overTimeInterval, health.regenMultiplier)) def.health = health;

		var stamina = new StaminaEffect
		{
			upFront = read.Float(s, "m_staminaUpFront", "stamina.upFront"),
			overTime = read.Float(s, "m_staminaOverTime", "stamina.overTime"),
			overTimeDuration = read.Float(s, "m_staminaOverTimeDuration", "stamina.overTimeDuration"),
			drainPerSecond = read.Float(s, "m_staminaDrainPerSec", "stamina.drainPerSecond"),
			regenMultiplier = read.Float(s, "m_staminaRegenMultiplier", "stamina.regenMultiplier"),
			runDrain = read.Float(s, "m_runStaminaDrainModifier", "stamina.runDrain")
		};
		if(Any(stamina.upFront, stamina.overTime, stamina.overTimeDuration, stamina.drainPerSecond, stamina.regenMultiplier, stamina.runDrain)) def.stamina = stamina;

		var staminaUse = new StaminaUseEffect
		{
			homeItems = read.Float(s, "m_homeItemStaminaUseModifier", "staminaUse.homeItems"),
			jump = read.Float(s, "m_jumpStaminaUseModifier", "staminaUse.jump"),
			attack = read.Float(s, "m_attackStaminaUseModifier", "staminaUse.attack"),
			block = read.Float(s, "m_blockStaminaUseModifier", "staminaUse.block"),
			blockFlat = read.Float(s, "m_blockStaminaUseFlatValue", "staminaUse.blockFlat"),
			dodge = read.Float(s, "m_dodgeStaminaUseModifier", "staminaUse.dodge"),
			swim = read.Float(s, "m_swimStaminaUseModifier", "staminaUse.swim"),
			sneak = read.Float(s, "m_sneakStaminaUseModifier", "staminaUse.sneak"),
			run = read.Float(s, "m_runStaminaUseModifier", "staminaUse.run")
		};
		if(Any(staminaUse.homeItems, staminaUse.jump, staminaUse.attack, staminaUse.block, staminaUse.blockFlat, staminaUse.dodge, staminaUse.swim, staminaUse.sneak, staminaUse.run)) def.staminaUse = staminaUse;

		var eitr = new EitrEffect
		{
			upFront = read.Float(s, "m_eitrUpFront", "eitr.upFront"),
			overTime = read.Float(s, "m_eitrOverTime", "eitr.overTime"),
			overTimeDuration = read.Float(s, "m_eitrOverTimeDuration", "eitr.overTimeDuration"),
			regenMultiplier = read.Float(s, "m_eitrRegenMultiplier", "eitr.regenMultiplier")
		};
		if(Any(eitr.upFront, eitr.overTime, eitr.overTimeDuration, eitr.regenMultiplier)) def.eitr = eitr;

		var adrenaline = new AdrenalineEffect
		{
			upFront = read.Float(s, "m_adrenalineUpFront", "adrenaline.upFront"),
			modifier = read.Float(s, "m_adrenalineModifier", "adrenaline.modifier")
		};
		if(Any(adrenaline.upFront, adrenaline.modifier)) def.adrenaline = adrenaline;

		var armor = new ArmorEffect
		{
			add = read.Float(s, "m_armorAdd", "armor.add"),
			multiplier = read.Float(s, "m_armorMultiplier", "armor.multiplier")
		};
		if(Any(armor.add, armor.multiplier)) def.armor = armor;

		var stagger = new StaggerEffect
		{
			modifier = read.Float(s, "m_staggerModifier", "stagger.modifier"),
			timedBlockBonus = read.Float(s, "m_staggerTimeBlockBonus", "stagger.timedBlockBonus")
		};
		if(Any(stagger.modifier, stagger.timedBlockBonus)) def.stagger = stagger;

		var damage = new DamageEffect
		{
			skill = read.Str(s, "m_modifyAttackSkill", "damage.skill"),
			multiplier = read.Float(s, "m_damageModifier", "damage.multiplier"),
			percentByType = PercentDamage(read, s)
		};
		if(damage.skill != null || damage.multiplier.HasValue || damage.percentByType != null) def.damage = damage;

		def.resistances = Resistances(read, s, result);

		var skills = new SkillEffect
		{
			raise = read.Str(s, "m_raiseSkill", "skills.raise"),
			raiseModifier = read.Float(s, "m_raiseSkillModifier", "skills.raiseModifier"),
			level = read.Str(s, "m_skillLevel", "skills.level"),
			levelModifier = read.Float(s, "m_skillLevelModifier", "skills.levelModifier"),
			level2 = read.Str(s, "m_skillLevel2", "skills.level2"),
			level2Modifier = read.Float(s, "m_skillLevelModifier2", "skills.level2Modifier")
		};
		if(skills.raise != null || skills.level != null || skills.level2 != null || Any(skills.raiseModifier, skills.levelModifier, skills.level2Modifier)) def.skills = skills;

		var movement = new MovementEffect
		{
			speed = read.Float(s, "m_speedModifier", "movement.speed"),
			jump = Jump(read, s),
			maxFallSpeed = read.Float(s, "m_maxMaxFallSpeed", "movement.maxFallSpeed"),
			fallDamage = read.Float(s, "m_fallDamageModifier", "movement.fallDamage"),
			wind = read.Float(s, "m_windMovementModifier", "movement.wind")
		};
		if(movement.jump != null || Any(movement.speed, movement.maxFallSpeed, movement.fallDamage, movement.wind)) def.movement = movement;

		// These three are set directly, and each is null when absent or unchanged.
		def.noise = read.Float(s, "m_noiseModifier", "noise");
		def.stealth = read.Float(s, "m_stealthModifier", "stealth");
		def.carryWeight = read.Float(s, "m_addMaxCarryWeight", "carryWeight");
	}

	/// <summary>
	/// The percentage multipliers in <see cref="DamageKeys"/> order, 0 for each type the block does not list, or nothing when
	/// they are the same as the effect already has.
	/// </summary>
	private static DamageValues PercentDamage(Reader read, WackyNode stats)
	{
		// A key that is present but gives no child block imports nothing, the same as an absent
		// key.
		if(!stats.Has("m_percentDamageModifiers")) return null;

		var block = stats.Child("m_percentDamageModifiers");
		if(block == null) return null;

		// A type the block does not list counts as 0. For example, a block with only m_fire: 0.5
		// gives 0.5 for fire and 0 for the other eleven. Values must list the fields in the same
		// order as DamageKeys, because the two arrays are compared position by position.
		var values = DamageKeys.Select(key => block.Float(key) ?? 0).ToArray();

		// With WackysDatabase loaded the full block is always written, even when it equals the
		// baseline. The float comparison is exact.
		if(read.Baseline is SE_Stats previous && !read.WackyDBLoaded && values.SequenceEqual(Values(previous.m_percentigeDamageModifiers)))
		{
			block.Converted.Add(block.Name + ": the same as the effect already has");
			return null;
		}

		block.Converted.Add(block.Name + " -> damage.percentByType, every damage type, 0 where it lists none");
		return new DamageValues
		{
			damage = values[0],
			blunt = values[1],
			slash = values[2],
			pierce = values[3],
			chop = values[4],
			pickaxe = values[5],
			fire = values[6],
			frost = values[7],
			lightning = values[8],
			poison = values[9],
			spirit = values[10],
			nonPlayer = values[11]
		};
	}

	/// <summary>An effect's <see cref="HitData.DamageTypes"/> in this file's order.</summary>
	private static float[] Values(HitData.DamageTypes damage) =>
		new[]{damage.m_damage, damage.m_blunt, damage.m_slash, damage.m_pierce, damage.m_chop, damage.m_pickaxe,
			  damage.m_fire, damage.m_frost, damage.m_lightning, damage.m_poison, damage.m_spirit, damage.m_nonPlayer};

	/// <summary>
	/// A missing x, y or z counts as 0. Unity's Vector3 == tolerates very small differences, so a
	/// value that is nearly the baseline's counts as unchanged.
	/// </summary>
	private static VectorValues Jump(Reader read, WackyNode stats)
	{
		var raw = stats.Child("m_jumpModifier");
		if(raw == null) return null;

		var value = new Vector3(raw.Float("x") ?? 0, raw.Float("y") ?? 0, raw.Float("z") ?? 0);

		if(read.Baseline is SE_Stats previous && !read.WackyDBLoaded && previous.m_jumpModifier == value)
		{
			raw.Converted.Add(raw.Name + ": the same as the effect already has");
			return null;
		}

		raw.Converted.Add(raw.Name + " -> movement.jump");
		return new VectorValues{ x = value.x, y = value.y, z = value.z };
	}

	/// <summary>
	/// <c>m_mods</c> in the file's order, or nothing when the block is absent or the same as the effect already has. An absent
	/// block on an effect that has resistances gives an empty list.
	/// </summary>
	private static List<DamageResistance> Resistances(Reader read, WackyNode stats, ImportReport.FileResult result)
	{
		var resistances = new List<DamageResistance>();

		// An absent m_mods does not mean "no change" when the baseline has resistances. The empty
		// list returned clears them, as WackysDatabase does. With no baseline, or none to clear,
		// nothing is returned.
		if(!stats.Contains("m_mods"))
		{
			if(read.Baseline is SE_Stats previous && previous.m_mods is { Count: > 0 })
			{
				result.Warnings.Add("SeData has no m_mods, which WackysDatabase takes as an empty resistance list and so takes the effect's resistances away. The import does the same");
				return resistances;
			}

			return null;
		}

		// An m_mods that is present but gives no list imports nothing.
		var mods = stats.ChildList("m_mods");
		if(mods == null) return null;

		for(var i = 0; i < mods.Count; i++)
		{
			var mod = mods[i];
			var type = mod.Str("m_type")?.Trim();
			// An entry without an m_type is passed over.
			if(string.IsNullOrEmpty(type)) continue;

			if(string.Equals(type, "Water", System.StringComparison.OrdinalIgnoreCase))
			{
				// m_modifier is marked as handled, so the entry is reported once, through Dropped.
				mod.Use("m_modifier", null);
				result.Dropped.Add(mod.Name + " (" + type + ") - the Water damage type is WackysDatabase's own and needs a game patch that RecipeManager does not have");
				continue;
			}

			// A missing or unreadable modifier becomes the enum's zero value.
			var modifier = mod.Enum<HitData.DamageModifier>("m_modifier") ?? 0;

			// The type name is matched without regard to case.
			if(!System.Enum.TryParse<HitData.DamageType>(type, true, out var damageType) || !ItemAttributes.ResistableTypes.Contains(damageType))
			{
				result.Warnings.Add(mod.Name + ": the game has no resistance to " + type + " damage, it was left out");
				continue;
			}

			resistances.Add(new DamageResistance { type = damageType, modifier = modifier });
		}

		// a block that names the same types with the same modifiers in the same order as the effect already has changes nothing
		if(read.Baseline is SE_Stats previousEffect && !read.WackyDBLoaded && SameResistances(previousEffect.m_mods, resistances))
		{
			stats.Converted.Add(stats.Where("m_mods") + ": the same as the effect already has");
			return null;
		}

		stats.Converted.Add(stats.Where("m_mods") + " -> resistances");
		return resistances;
	}

	/// <summary>
	/// A null game list matches only an empty import. Order counts, so the same pairs in a
	/// different order count as a change.
	/// </summary>
	private static bool SameResistances(List<HitData.DamageModPair> current, List<DamageResistance> imported) =>
		current is null ? imported.Count == 0 :
		current.Count == imported.Count &&
		!current.Where((pair, i) => pair.m_type != imported[i].type || pair.m_modifier != imported[i].modifier).Any();

	/// <summary>
	/// True when at least one value was read. A value of 0 that was read counts; only null does
	/// not.
	/// </summary>
	private static bool Any(params float?[] values) => values.Any(value => value.HasValue);

	/// <summary>
	/// The field reads, each left out when the key holds the value the baseline effect already has.
	/// </summary>
	private sealed class Reader
	{
		private readonly WackyImporter ctx;

		public Reader(WackyImporter ctx, StatusEffect baseline) { this.ctx = ctx; Baseline = baseline; }

		/// <summary>The effect the reads are compared with, <c>null</c> when there is none.</summary>
		public readonly StatusEffect Baseline;

		public bool WackyDBLoaded => ctx.WackyDBLoaded;

		/// <summary>True when the value is the one the game's effect has in the field the key names, through <see cref="FieldNames"/>.</summary>
		public bool Same(string key, object value)
		{
			// Keys not in FieldNames are compared under their own name, which for SeData keys is
			// the game's field name.
			var field = FieldNames.TryGetValue(key, out var name) ? name : key;
			return ctx.SameAsGame(Baseline, field, value);
		}

		/// <summary>True when the key is present with the value that is already on the game's effect.</summary>
		private bool Skip(WackyNode node, string key) => node.Has(key) && Same(key, node.Raw(key));

		/// <summary>
		/// Skip is false for an absent key, so the node's own read decides what an absent key
		/// gives.
		/// </summary>
		public string Str(WackyNode node, string key, string rmKey) => Skip(node, key) ? null : node.Str(key, rmKey);

		public float? Float(WackyNode node, string key, string rmKey) => Skip(node, key) ? null : node.Float(key, rmKey);

		public bool? Bool(WackyNode node, string key, string rmKey) => Skip(node, key) ? null : node.Bool(key, rmKey);

		public T? Enum<T>(WackyNode node, string key, string rmKey) where T : struct => Skip(node, key) ? null : node.Enum<T>(key, rmKey);
	}
}
