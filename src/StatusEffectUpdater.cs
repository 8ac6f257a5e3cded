/*
 * Applies status effect definitions from the mod's configuration to the game's ObjectDB, either
 * changing effects that already exist or adding new ones, and can write a YAML dump describing the
 * effects as they currently are. StatusEffectUpdater.Reapply drives the flow. It reverts earlier
 * changes from stored field snapshots and clears the recorded food bonuses. It then groups
 * Definitions by action and prefab, modifies existing effects, and adds new ones in repeated
 * passes so that added effects can copy each other. Each group's entries are written in order
 * through StatusEffectAttributes, which touches only the fields an entry gives and keeps
 * SE_Stats-only stats apart; maximum health, stamina and eitr go into StatBonuses and onto the
 * tooltip. The print command reads effects back into Modify entries with defaults left out, and
 * state such as Created, Originals, BlankBaselines and Icons lives in static dictionaries that
 * persist between reapplies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using RecipeManager.Common;
using RecipeManager.Common.DataObjects;
using UnityEngine;
using Logger = RecipeManager.Common.Logger;
using Action = System.Action;

namespace RecipeManager
{
    // Everything a status effect entry can set, written out on top of what the effect already is.
    // Values left out of an entry keep what the effect currently has.
    internal static class StatusEffectAttributes
    {
        /// <summary>
        /// Every line AddBonusLine writes begins with one of the $item_food_ labels, so
        /// WithoutBonusLines finds where the appended block starts by this shared prefix. Tooltip
        /// text of its own that has a line beginning this way is cut from there as well.
        /// </summary>
        private const string BonusLineStart = "$item_food_";

        /// <summary>
        /// Text fields go through Tokens.Resolve with the entry's prefab and a per-field suffix
        /// (none for the name, then _tooltip, _start, _stop and _repeat), and a null result leaves
        /// the field as it is. Every other field is copied only when the entry gives it, so several
        /// entries for one effect layer on each other in the order they are applied.
        /// </summary>
        internal static void Apply(StatusEffect effect, StatusEffectDefinition def, Sprite icon)
        {
            string name = Tokens.Resolve(def.name, Tokens.StatusEffectPrefix, def.prefab, string.Empty);
            if (name != null)
            {
                effect.m_name = name;
            }

            string tooltip = Tokens.Resolve(def.tooltip, Tokens.StatusEffectPrefix, def.prefab, "_tooltip");
            if (tooltip != null)
            {
                effect.m_tooltip = tooltip;
            }

            // Only null leaves the category alone; an empty string from the entry is copied like
            // any other value.
            if (def.category != null)
            {
                effect.m_category = def.category;
            }

            if (icon != null)
            {
                effect.m_icon = icon;
            }

            // Set writes only what the entry gives. For example, a duration of 300 with cooldown
            // left out changes m_ttl and keeps m_cooldown.
            Set(ref effect.m_ttl, def.duration);
            Set(ref effect.m_cooldown, def.cooldown);
            Set(ref effect.m_hidden, def.hidden);
            Set(ref effect.m_flashIcon, def.flashIcon);
            Set(ref effect.m_cooldownIcon, def.cooldownIcon);
            Set(ref effect.m_attributes, def.attributes);
            // The animation is written whenever the entry names one, whatever the cooldown is;
            // DescribeEffect only reads it back when a cooldown is set.
            if (def.activationAnimation != null)
            {
                effect.m_activationAnimation = def.activationAnimation;
            }

            // The message block is optional as a whole, and when present each of its members is
            // still optional.
            StatusEffectMessages messages = def.messages;
            if (messages != null)
            {
                string start = Tokens.Resolve(messages.start, Tokens.StatusEffectPrefix, def.prefab, "_start");
                if (start != null)
                {
                    effect.m_startMessage = start;
                }

                string stop = Tokens.Resolve(messages.stop, Tokens.StatusEffectPrefix, def.prefab, "_stop");
                if (stop != null)
                {
                    effect.m_stopMessage = stop;
                }

                string repeat = Tokens.Resolve(messages.repeat, Tokens.StatusEffectPrefix, def.prefab, "_repeat");
                if (repeat != null)
                {
                    effect.m_repeatMessage = repeat;
                }

                Set(ref effect.m_repeatInterval, messages.repeatInterval);
                Set(ref effect.m_startMessageType, messages.startType);
                Set(ref effect.m_stopMessageType, messages.stopType);
                Set(ref effect.m_repeatMessageType, messages.repeatType);
            }

            // Everything above holds for any status effect, everything below only for an SE_Stats.
            // An effect of another type has none of those fields, so only warn when the entry sets any of them.
            if (effect is not SE_Stats stats)
            {
                // maxHealth, maxStamina and maxEitr are not checked here, because they work
                // through StatBonuses and the tooltip for any effect type. Only the SE_Stats-only
                // groups trigger this warning.
                if (HasStats(def))
                {
                    Logger.LogWarning(def.prefab + " is a " + effect.GetType().Name +
                        ", which has none of the stats a status effect entry can set. Only its name, texts, timings and icon are changed.");
                }
                // Effects that are not SE_Stats stop here with the common fields already written.
                return;
            }

            ApplyStats(stats, def);
        }

        // Appends the food bonus lines to the effect's tooltip.
        internal static void AddBonusLines(StatusEffect effect, float? health, float? stamina, float? eitr)
        {
            // Lines come in a fixed order: health, stamina, then eitr. Each is dropped when its
            // value is null or zero, and with all three dropped the tooltip is not touched.
            List<string> lines = new List<string>();
            AddBonusLine(lines, "$item_food_health", health);
            AddBonusLine(lines, "$item_food_stamina", stamina);
            AddBonusLine(lines, "$item_food_eitr", eitr);
            if (lines.Count == 0)
            {
                return;
            }

            string bonusLines = string.Join("\n", lines);
            // A blank tooltip gets only the lines; otherwise they follow a newline. For example,
            // tooltip 'Warm' with health 10 becomes 'Warm', a newline, then '$item_food_health:
            // <color=orange>+10</color>'.
            effect.m_tooltip = string.IsNullOrEmpty(effect.m_tooltip) ?
                bonusLines : effect.m_tooltip + "\n" + bonusLines;
        }

        // Returns the tooltip without the food bonus lines added by AddBonusLines.
        internal static string WithoutBonusLines(string tooltip)
        {
            // Null and empty tooltips come back unchanged, so a null m_tooltip stays null.
            if (String.IsNullOrEmpty(tooltip))
            {
                return tooltip;
            }

            // The bonus block starts either at position 0, when the tooltip holds only bonus
            // lines, or at the first newline followed by the prefix. Everything from there to the
            // end is dropped: 'Warm' plus a newline and a health line gives 'Warm', and a tooltip
            // that starts with the prefix gives an empty string.
            int bonusStart = tooltip.StartsWith(BonusLineStart, StringComparison.Ordinal) ?
                0 : tooltip.IndexOf("\n" + BonusLineStart, StringComparison.Ordinal);
            // A result of -1 from IndexOf means there are no bonus lines, so the tooltip is
            // returned whole.
            return bonusStart < 0 ? tooltip : tooltip.Substring(0, bonusStart);
        }

        // Writes one line as the label and the signed bonus; a missing or zero bonus is left out.
        private static void AddBonusLine(List<string> lines, string label, float? bonus)
        {
            // A zero bonus is skipped here, as it is in the dump, so a value of 0 in an entry adds
            // no line.
            if (bonus == null || bonus.Value == 0f)
            {
                return;
            }

            // Negative bonuses are shown in red; positive ones are shown in orange.
            string color = bonus.Value < 0f ? "red" : "orange";

            // The custom format always carries a sign and at most two decimals, and the invariant
            // culture makes the decimal mark a dot. So 12.5 gives +12.5, -3 gives -3 and 0.333
            // gives +0.33.
            lines.Add(label + ": <color=" + color + ">" + bonus.Value.ToString("+0.##;-0.##",
                System.Globalization.CultureInfo.InvariantCulture) + "</color>");
        }

        // Whether the entry sets any of the stats that only an SE_Stats has.
        private static bool HasStats(StatusEffectDefinition def)
        {
            // Each of these groups is written only by ApplyStats. If a group is added there but
            // not here, an entry setting it on a plain StatusEffect changes nothing and gives no
            // warning.
            return def.health != null || def.stamina != null || def.staminaUse != null || def.eitr != null ||
                def.adrenaline != null || def.armor != null || def.stagger != null || def.damage != null ||
                def.resistances != null || def.skills != null || def.movement != null ||
                def.noise != null || def.stealth != null || def.carryWeight != null;
        }

        /// <summary>
        /// Works one group at a time: a null group is skipped, and within a present group each
        /// member is written only when given. For example, health.perTick alone changes
        /// m_healthPerTick and leaves the up-front, over-time and regen values as they were.
        /// </summary>
        private static void ApplyStats(SE_Stats stats, StatusEffectDefinition def)
        {
            HealthEffect health = def.health;
            if (health != null)
            {
                Set(ref stats.m_healthUpFront, health.upFront);
                Set(ref stats.m_healthPerTick, health.perTick);
                Set(ref stats.m_tickInterval, health.tickInterval);
                Set(ref stats.m_healthPerTickMinHealthPercentage, health.minHealthPercentage);
                Set(ref stats.m_healthOverTime, health.overTime);
                Set(ref stats.m_healthOverTimeDuration, health.overTimeDuration);
                Set(ref stats.m_healthOverTimeInterval, health.overTimeInterval);
                Set(ref stats.m_healthRegenMultiplier, health.regenMultiplier);
            }

            StaminaEffect staminaValues = def.stamina;
            if (staminaValues != null)
            {
                Set(ref stats.m_staminaUpFront, staminaValues.upFront);
                Set(ref stats.m_staminaOverTime, staminaValues.overTime);
                Set(ref stats.m_staminaOverTimeDuration, staminaValues.overTimeDuration);
                Set(ref stats.m_staminaOverTimeIsFraction, staminaValues.overTimeIsFraction);
                Set(ref stats.m_staminaDrainPerSec, staminaValues.drainPerSecond);
                Set(ref stats.m_staminaRegenMultiplier, staminaValues.regenMultiplier);
                Set(ref stats.m_runStaminaDrainModifier, staminaValues.runDrain);
            }

            StaminaUseEffect staminaUse = def.staminaUse;
            if (staminaUse != null)
            {
                Set(ref stats.m_homeItemStaminaUseModifier, staminaUse.homeItems);
                Set(ref stats.m_jumpStaminaUseModifier, staminaUse.jump);
                Set(ref stats.m_attackStaminaUseModifier, staminaUse.attack);
                Set(ref stats.m_blockStaminaUseModifier, staminaUse.block);
                Set(ref stats.m_blockStaminaUseFlatValue, staminaUse.blockFlat);
                Set(ref stats.m_dodgeStaminaUseModifier, staminaUse.dodge);
                Set(ref stats.m_swimStaminaUseModifier, staminaUse.swim);
                Set(ref stats.m_sneakStaminaUseModifier, staminaUse.sneak);
                Set(ref stats.m_runStaminaUseModifier, staminaUse.run);
            }

            EitrEffect eitrValues = def.eitr;
            if (eitrValues != null)
            {
                Set(ref stats.m_eitrUpFront, eitrValues.upFront);
                Set(ref stats.m_eitrOverTime, eitrValues.overTime);
                Set(ref stats.m_eitrOverTimeDuration, eitrValues.overTimeDuration);
                Set(ref stats.m_eitrRegenMultiplier, eitrValues.regenMultiplier);
            }

            if (def.adrenaline != null)
            {
                Set(ref stats.m_adrenalineUpFront, def.adrenaline.upFront);
                Set(ref stats.m_adrenalineModifier, def.adrenaline.modifier);
            }

            if (def.armor != null)
            {
                Set(ref stats.m_addArmor, def.armor.add);
                Set(ref stats.m_armorMultiplier, def.armor.multiplier);
            }

            if (def.stagger != null)
            {
                Set(ref stats.m_staggerModifier, def.stagger.modifier);
                Set(ref stats.m_timedBlockBonus, def.stagger.timedBlockBonus);
            }

            DamageEffect damageValues = def.damage;
            if (damageValues != null)
            {
                // The skill name is resolved to a Skills.SkillType. An unknown name logs a warning
                // and keeps the current m_modifyAttackSkill, while the multiplier below is still
                // written.
                SetSkill(ref stats.m_modifyAttackSkill, damageValues.skill, def.prefab);
                Set(ref stats.m_damageModifier, damageValues.multiplier);
                if (damageValues.percentByType != null)
                {
                    // The struct is read into a local, passed by ref to
                    // ItemAttributes.WriteDamage, then assigned back to the field. So the effect's
                    // current percentages are what WriteDamage starts from.
                    HitData.DamageTypes percentByType = stats.m_percentigeDamageModifiers;
                    ItemAttributes.WriteDamage(ref percentByType, damageValues.percentByType);
                    stats.m_percentigeDamageModifiers = percentByType;
                }
            }

            if (def.resistances != null)
            {
                // This group replaces the whole m_mods list with what BuildResistances returns for
                // the entry, rather than merging into the existing resistances.
                stats.m_mods = ItemAttributes.BuildResistances(def.resistances, def.prefab);
            }

            SkillEffect skillValues = def.skills;
            if (skillValues != null)
            {
                // Each skill name and its modifier are set independently. An unknown name keeps
                // the old skill, but the modifier is still written and so applies to that old
                // skill.
                SetSkill(ref stats.m_raiseSkill, skillValues.raise, def.prefab);
                Set(ref stats.m_raiseSkillModifier, skillValues.raiseModifier);
                SetSkill(ref stats.m_skillLevel, skillValues.level, def.prefab);
                Set(ref stats.m_skillLevelModifier, skillValues.levelModifier);
                SetSkill(ref stats.m_skillLevel2, skillValues.level2, def.prefab);
                Set(ref stats.m_skillLevelModifier2, skillValues.level2Modifier);
            }

            MovementEffect movement = def.movement;
            if (movement != null)
            {
                Set(ref stats.m_speedModifier, movement.speed);
                Set(ref stats.m_swimSpeedModifier, movement.swimSpeed);
                if (movement.jump != null)
                {
                    // Each axis the entry gives replaces that axis of the Vector3, and the others
                    // keep their current value. For example, only y = 1.2 on (0, 0, 0) gives (0,
                    // 1.2, 0).
                    Vector3 jump = stats.m_jumpModifier;
                    if (movement.jump.x != null) { jump.x = movement.jump.x.Value; }
                    if (movement.jump.y != null) { jump.y = movement.jump.y.Value; }
                    if (movement.jump.z != null) { jump.z = movement.jump.z.Value; }
                    stats.m_jumpModifier = jump;
                }
                Set(ref stats.m_maxMaxFallSpeed, movement.maxFallSpeed);
                Set(ref stats.m_fallDamageModifier, movement.fallDamage);
                Set(ref stats.m_windMovementModifier, movement.wind);
                Set(ref stats.m_windRunStaminaModifier, movement.windRunStamina);
            }

            // These three are single values on the entry itself rather than groups.
            Set(ref stats.m_noiseModifier, def.noise);
            Set(ref stats.m_stealthModifier, def.stealth);
            Set(ref stats.m_addMaxCarryWeight, def.carryWeight);
        }

        /// <summary>
        /// The helper behind nearly every field write: a null T? leaves the field untouched, which
        /// is what makes every entry a partial override.
        /// </summary>
        private static void Set<T>(ref T field, T? configured) where T : struct
        {
            if (configured != null)
            {
                field = configured.Value;
            }
        }

        /// <summary>
        /// Used for the three fields that take a skill name. Null or empty leaves the field, and a
        /// name that ItemAttributes.TryResolveSkill cannot match logs a warning naming the prefab
        /// and keeps the current skill.
        /// </summary>
        private static void SetSkill(ref Skills.SkillType field, string configured, string prefab)
        {
            if (string.IsNullOrEmpty(configured))
            {
                return;
            }

            if (ItemAttributes.TryResolveSkill(configured, out Skills.SkillType value))
            {
                field = value;
            }
            else
            {
                Logger.LogWarning(prefab + " uses the skill " + configured + ", which does not exist. That setting is left as it is.");
            }
        }
    }

// A reference dump of every status effect in the Object DB the way it currently is. Written on demand - the
// command reports 'not available yet' while the object DB does not exist.
    internal class StatusEffectPrintCommand : Jotunn.Entities.ConsoleCommand
    {
        /// <summary>
        /// Written under ValConfig's secondary config directory; the StreamWriter in Run overwrites
        /// the file on every run.
        /// </summary>
        internal const string DumpFileName = "ObjectDBStatusEffects.yaml";

        public override string Name => "RM_StatusEffects_PrintAll";

        public override string Help => "Prints the status effects in the Object DB to a reference file. Usage: RM_StatusEffects_PrintAll [nameFilter]";

        public override bool IsCheat => true;

        /// <summary>
        /// Builds one Modify entry per effect through DescribeEffect, keyed by the effect's asset
        /// name. It then serializes the collection with ValConfig's YAML serializer beneath a
        /// comment header.
        /// </summary>
        public override void Run(string[] args)
        {
            if (ObjectDB.instance == null)
            {
                ItemCommandUtils.Respond("The object DB is not available yet, load into a world first.");
                return;
            }

            // The optional first argument keeps only effects whose asset name contains it,
            // ignoring case, so 'rest' matches 'Rested'; any further arguments are ignored.
            string filter = (args != null && args.Length > 0) ? args[0] : null;
            string path = Path.Combine(ValConfig.GetSecondaryConfigDirectoryPath(), DumpFileName);

            StatusEffectCollection collection = new StatusEffectCollection();
            // Iterates over a copy of the list and skips null slots in it.
            foreach (StatusEffect statusEffect in ObjectDB.instance.m_StatusEffects.ToList())
            {
                if (statusEffect == null)
                {
                    continue;
                }

                if (filter != null && statusEffect.name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                // Names are the dictionary keys, so a later effect with a name already seen is
                // left out with a warning, and the first in list order is the one dumped.
                if (collection.statusEffects.ContainsKey(statusEffect.name))
                {
                    Logger.LogWarning(statusEffect.name + " is in the object DB twice, only the first is written.");
                    continue;
                }

                collection.statusEffects.Add(statusEffect.name, DescribeEffect(statusEffect));
            }

            // The using block closes the file even when serializing throws, and the header lines
            // are written before the YAML body.
            using (StreamWriter writer = new StreamWriter(path))
            {
                writer.WriteLine("# Reference dump of the status effects in the object DB, as they currently are.");
                writer.WriteLine("# This file is NOT loaded by the mod, it is here so you can see what the effects are.");
                writer.WriteLine("#");
                writer.WriteLine("# To change one of these effects, copy its entry into your own StatusEffects.yaml and delete");
                writer.WriteLine("# every line you do not want to change - anything left out keeps its current value.");
                writer.WriteLine("# To make a new effect from one instead, set 'action: Add', point 'clonedFrom' at it and give");
                writer.WriteLine("# 'prefab' a new unique name. Stats the game leaves at their defaults are not written.");
                writer.WriteLine();
                writer.WriteLine(ValConfig.yamlserializer.Serialize(collection));
            }

            // The count is of entries actually written, so it reflects the filter and the skipped
            // duplicates.
            ItemCommandUtils.Respond(string.Format("Dumped {0} status effect(s) to {1}", collection.statusEffects.Count, path));
        }

        internal static StatusEffectDefinition DescribeEffect(StatusEffect effect)
        {
            // Duration is always written, even when it is 0, and the name is written as it is.
            // Cooldown, attributes and the three flags are written only when off their defaults,
            // and the animation only when a cooldown is set. The tooltip has its bonus lines
            // removed, so applying the dump back does not add them twice.
            StatusEffectDefinition def = new StatusEffectDefinition
            {
                action = StatusEffectAction.Modify,
                prefab = effect.name,
                name = effect.m_name,
                tooltip = NullIfEmpty(StatusEffectAttributes.WithoutBonusLines(effect.m_tooltip)),
                category = string.IsNullOrEmpty(effect.m_category) ? null : effect.m_category,
                duration = effect.m_ttl,
                cooldown = effect.m_cooldown == 0f ? null : effect.m_cooldown,
                hidden = effect.m_hidden ? true : null,
                flashIcon = effect.m_flashIcon ? true : null,
                cooldownIcon = effect.m_cooldownIcon ? true : null,
                attributes = effect.m_attributes == 0 ? null : effect.m_attributes,
                activationAnimation = effect.m_cooldown != 0f ? effect.m_activationAnimation : null
            };

            // A messages block appears only when at least one of the three texts is set, and then
            // the start and stop types are written whatever their value.
            if (!string.IsNullOrEmpty(effect.m_startMessage) || !string.IsNullOrEmpty(effect.m_stopMessage) || !string.IsNullOrEmpty(effect.m_repeatMessage))
            {
                def.messages = new StatusEffectMessages
                {
                    start = NullIfEmpty(effect.m_startMessage),
                    stop = NullIfEmpty(effect.m_stopMessage),
                    repeat = NullIfEmpty(effect.m_repeatMessage),
                    repeatInterval = effect.m_repeatInterval == 0f ? null : effect.m_repeatInterval,
                    startType = effect.m_startMessageType,
                    stopType = effect.m_stopMessageType,
                    // The repeat type is only written when there is a repeat message to go with it.
                    repeatType = string.IsNullOrEmpty(effect.m_repeatMessage) ? null : effect.m_repeatMessageType
                };
            }

            // Only an SE_Stats has stats to describe.
            if (effect is SE_Stats stats)
            {
                // Stats are described only for SE_Stats, the same split
                // StatusEffectAttributes.Apply makes when writing.
                DescribeStats(stats, def);
            }

            // Food bonuses recorded for this effect.
            if (StatusEffectUpdater.StatBonuses.TryGetValue(effect.NameHash(), out Vector3 bonus))
            {
                // StatBonuses holds health in x, stamina in y and eitr in z, as WriteEntries
                // stores them, so a 0 component was not set and stays out of the dump. The map is
                // refilled by each Reapply, so it shows the entries currently applied.
                def.maxHealth = NonZero(bonus.x);
                def.maxStamina = NonZero(bonus.y);
                def.maxEitr = NonZero(bonus.z);
            }

            return def;
        }

        /// <summary>
        /// Each group object is built with defaults mapped to null and attached only if at least
        /// one member is left. A stat group entirely at its defaults therefore does not appear at
        /// all.
        /// </summary>
        private static void DescribeStats(SE_Stats stats, StatusEffectDefinition def)
        {
            // overTimeInterval is described only when there is health over time for it to pace.
            // regenMultiplier goes through NotOne because its neutral value is 1.
            HealthEffect health = new HealthEffect
            {
                upFront = NonZero(stats.m_healthUpFront),
                perTick = NonZero(stats.m_healthPerTick),
                tickInterval = NonZero(stats.m_tickInterval),
                minHealthPercentage = NonZero(stats.m_healthPerTickMinHealthPercentage),
                overTime = NonZero(stats.m_healthOverTime),
                overTimeDuration = NonZero(stats.m_healthOverTimeDuration),
                overTimeInterval = stats.m_healthOverTime == 0f ? null : stats.m_healthOverTimeInterval,
                regenMultiplier = NotOne(stats.m_healthRegenMultiplier)
            };
            if (Any(health.upFront, health.perTick, health.tickInterval, health.minHealthPercentage,
                health.overTime, health.overTimeDuration, health.overTimeInterval, health.regenMultiplier))
            {
                def.health = health;
            }

            StaminaEffect stamina = new StaminaEffect
            {
                upFront = NonZero(stats.m_staminaUpFront),
                overTime = NonZero(stats.m_staminaOverTime),
                overTimeDuration = NonZero(stats.m_staminaOverTimeDuration),
                overTimeIsFraction = stats.m_staminaOverTimeIsFraction ? true : null,
                drainPerSecond = NonZero(stats.m_staminaDrainPerSec),
                regenMultiplier = NotOne(stats.m_staminaRegenMultiplier),
                runDrain = NonZero(stats.m_runStaminaDrainModifier)
            };
            // overTimeIsFraction is a bool? and Any takes only float?, so it is checked on its
            // own.
            if (Any(stamina.upFront, stamina.overTime, stamina.overTimeDuration, stamina.drainPerSecond,
                stamina.regenMultiplier, stamina.runDrain) || stamina.overTimeIsFraction != null)
            {
                def.stamina = stamina;
            }

            StaminaUseEffect staminaUse = new StaminaUseEffect
            {
                homeItems = NonZero(stats.m_homeItemStaminaUseModifier),
                jump = NonZero(stats.m_jumpStaminaUseModifier),
                attack = NonZero(stats.m_attackStaminaUseModifier),
                block = NonZero(stats.m_blockStaminaUseModifier),
                blockFlat = NonZero(stats.m_blockStaminaUseFlatValue),
                dodge = NonZero(stats.m_dodgeStaminaUseModifier),
                swim = NonZero(stats.m_swimStaminaUseModifier),
                sneak = NonZero(stats.m_sneakStaminaUseModifier),
                run = NonZero(stats.m_runStaminaUseModifier)
            };
            if (Any(staminaUse.homeItems, staminaUse.jump, staminaUse.attack, staminaUse.block,
                staminaUse.blockFlat, staminaUse.dodge, staminaUse.swim, staminaUse.sneak, staminaUse.run))
            {
                def.staminaUse = staminaUse;
            }

            EitrEffect eitr = new EitrEffect
            {
                upFront = NonZero(stats.m_eitrUpFront),
                overTime = NonZero(stats.m_eitrOverTime),
                overTimeDuration = NonZero(stats.m_eitrOverTimeDuration),
                regenMultiplier = NotOne(stats.m_eitrRegenMultiplier)
            };
            if (Any(eitr.upFront, eitr.overTime, eitr.overTimeDuration, eitr.regenMultiplier))
            {
                def.eitr = eitr;
            }

            // For the two-value groups the raw fields are tested first, then each member still
            // goes through NonZero, so a zero member stays out of an otherwise present group.
            if (stats.m_adrenalineUpFront != 0f || stats.m_adrenalineModifier != 0f)
            {
                def.adrenaline = new AdrenalineEffect { upFront = NonZero(stats.m_adrenalineUpFront), modifier = NonZero(stats.m_adrenalineModifier) };
            }

            if (stats.m_addArmor != 0f || stats.m_armorMultiplier != 0f)
            {
                def.armor = new ArmorEffect { add = NonZero(stats.m_addArmor), multiplier = NonZero(stats.m_armorMultiplier) };
            }

            if (stats.m_staggerModifier != 0f || stats.m_timedBlockBonus != 0f)
            {
                def.stagger = new StaggerEffect { modifier = NonZero(stats.m_staggerModifier), timedBlockBonus = NonZero(stats.m_timedBlockBonus) };
            }

            // DescribeDamage returns null when every percentage is zero. So the damage group is
            // written when the multiplier differs from 1, when some percentage is set, or both.
            DamageValues damages = DescribeDamage(stats.m_percentigeDamageModifiers);
            if (stats.m_damageModifier != 1f || damages != null)
            {
                // The attack skill is named only alongside a multiplier other than 1; a group made
                // only of percentages carries no skill.
                def.damage = new DamageEffect
                {
                    skill = stats.m_damageModifier != 1f ? stats.m_modifyAttackSkill.ToString() : null,
                    multiplier = NotOne(stats.m_damageModifier),
                    percentByType = damages
                };
            }

            // Resistances are copied as type and modifier pairs, and a null or empty list leaves
            // the group out.
            if (stats.m_mods != null && stats.m_mods.Count > 0)
            {
                def.resistances = stats.m_mods.Select(mod => new DamageResistance { type = mod.m_type, modifier = mod.m_modifier }).ToList();
            }

            // Each skill name is written only when its own modifier is nonzero. For example, a
            // raise modifier of 0.5 with both level modifiers at 0 gives raise and raiseModifier
            // and leaves level and level2 null.
            if (stats.m_raiseSkillModifier != 0f || stats.m_skillLevelModifier != 0f || stats.m_skillLevelModifier2 != 0f)
            {
                def.skills = new SkillEffect
                {
                    raise = stats.m_raiseSkillModifier != 0f ? stats.m_raiseSkill.ToString() : null,
                    raiseModifier = NonZero(stats.m_raiseSkillModifier),
                    level = stats.m_skillLevelModifier != 0f ? stats.m_skillLevel.ToString() : null,
                    levelModifier = NonZero(stats.m_skillLevelModifier),
                    level2 = stats.m_skillLevelModifier2 != 0f ? stats.m_skillLevel2.ToString() : null,
                    level2Modifier = NonZero(stats.m_skillLevelModifier2)
                };
            }

            // Jump counts as set when any axis is nonzero, and then all three axes are written,
            // zeros included, so applying it back sets the whole vector.
            bool hasJump = stats.m_jumpModifier != Vector3.zero;
            if (stats.m_speedModifier != 0f || stats.m_swimSpeedModifier != 0f || hasJump ||
                stats.m_maxMaxFallSpeed != 0f || stats.m_fallDamageModifier != 0f ||
                stats.m_windMovementModifier != 0f || stats.m_windRunStaminaModifier != 0f)
            {
                def.movement = new MovementEffect
                {
                    speed = NonZero(stats.m_speedModifier),
                    swimSpeed = NonZero(stats.m_swimSpeedModifier),
                    jump = hasJump ? new VectorValues { x = stats.m_jumpModifier.x, y = stats.m_jumpModifier.y, z = stats.m_jumpModifier.z } : null,
                    maxFallSpeed = NonZero(stats.m_maxMaxFallSpeed),
                    fallDamage = NonZero(stats.m_fallDamageModifier),
                    wind = NonZero(stats.m_windMovementModifier),
                    windRunStamina = NonZero(stats.m_windRunStaminaModifier)
                };
            }

            // Assigned directly, because NonZero already yields null for the default.
            def.noise = NonZero(stats.m_noiseModifier);
            def.stealth = NonZero(stats.m_stealthModifier);
            def.carryWeight = NonZero(stats.m_addMaxCarryWeight);
        }

        /// <summary>
        /// Maps each damage type to its nonzero percentage and returns null when none is set, so an
        /// all-zero struct adds nothing to the dump.
        /// </summary>
        private static DamageValues DescribeDamage(HitData.DamageTypes damages)
        {
            DamageValues describedDamages = new DamageValues
            {
                damage = NonZero(damages.m_damage),
                blunt = NonZero(damages.m_blunt),
                slash = NonZero(damages.m_slash),
                pierce = NonZero(damages.m_pierce),
                chop = NonZero(damages.m_chop),
                pickaxe = NonZero(damages.m_pickaxe),
                fire = NonZero(damages.m_fire),
                frost = NonZero(damages.m_frost),
                lightning = NonZero(damages.m_lightning),
                poison = NonZero(damages.m_poison),
                spirit = NonZero(damages.m_spirit),
                nonPlayer = NonZero(damages.m_nonPlayer)
            };

            return Any(describedDamages.damage, describedDamages.blunt, describedDamages.slash, describedDamages.pierce,
                describedDamages.chop, describedDamages.pickaxe, describedDamages.fire, describedDamages.frost,
                describedDamages.lightning, describedDamages.poison, describedDamages.spirit, describedDamages.nonPlayer) ?
                describedDamages : null;
        }

        // Values at their defaults - 0 for most stats, 1 for multipliers - are left out of the dump.
        private static float? NonZero(float value)
        {
            return value == 0f ? null : value;
        }

        /// <summary>
        /// The counterpart of NonZero for multipliers, whose neutral value is 1.
        /// </summary>
        private static float? NotOne(float value)
        {
            return value == 1f ? null : value;
        }

        /// <summary>
        /// Turns empty strings into null so they are treated the same as unset values.
        /// </summary>
        private static string NullIfEmpty(string value)
        {
            return string.IsNullOrEmpty(value) ? null : value;
        }

        /// <summary>
        /// True when at least one value is non-null; it decides whether a group object is attached
        /// to the definition.
        /// </summary>
        private static bool Any(params float?[] values)
        {
            return values.Any(value => value != null);
        }

        /// <summary>
        /// Offers the asset names of the current status effects as argument choices, and returns an
        /// empty list until an ObjectDB exists.
        /// </summary>
        public override List<string> CommandOptionList()
        {
            List<string> names = new List<string>();
            if (ObjectDB.instance?.m_StatusEffects == null)
            {
                return names;
            }

            foreach (StatusEffect statusEffect in ObjectDB.instance.m_StatusEffects)
            {
                if (statusEffect != null)
                {
                    names.Add(statusEffect.name);
                }
            }

            return names;
        }
    }

    /// <summary>
    /// Rereads the status effect files through ValConfig. A client connected to a server is
    /// refused, because there the server's effects are used.
    /// </summary>
    internal class StatusEffectReloadCommand : Jotunn.Entities.ConsoleCommand
    {
        public override string Name => "RM_StatusEffects_Reload";

        public override string Help => "Reloads status effects. A change reaches each effect the next time it is given.";

        public override bool IsCheat => true;

        /// <summary>
        /// The number reported is Definitions.Count after ReloadFromDisk, which counts entries, not
        /// effects, since several entries can target one prefab.
        /// </summary>
        public override void Run(string[] args)
        {
            if (ConfigChannel.IsConnectedClient())
            {
                ItemCommandUtils.Respond("This game is connected to a server and uses its status effects, change the files on the server instead.");
                return;
            }

            ValConfig.StatusEffects.ReloadFromDisk();
            ItemCommandUtils.Respond(string.Format("Reloaded {0} status effect entry(s).", StatusEffectUpdater.Definitions.Count));
        }
    }

    /// <summary>
    /// Keeps the game's status effects in line with Definitions across reloads. Each run first
    /// undoes what the previous one did, then writes the entries again, so an edited or removed
    /// entry does not leave its earlier values in place.
    /// </summary>
    internal static class StatusEffectUpdater
    {
      /// <summary>
      /// The first application goes through exactly the same path as a later reapply.
      /// </summary>
      public static void InitialSynchronization() => Reapply();

      /// <summary>
      ///   Reverts every change, then applies the definitions again. A no-op while there is no
      ///   ObjectDB.
      /// </summary>
      public static void Reapply()
      {
        if (ObjectDB.instance == null)
        {
          return;
        }

        // Revert comes first so the entries land on the game's values rather than on earlier
        // results. StatBonuses is cleared because WriteEntries only adds to it; otherwise an entry
        // whose maxima were removed would keep its old bonus.
        Revert();
        StatBonuses.Clear();
        Apply();
      }

      /// <summary>
      ///   Puts back the original fields of every modified effect and removes the added effects from
      ///   ObjectDB.
      /// </summary>
      public static void Revert()
      {
        // Originals is not cleared, so the snapshot taken at an effect's first modification keeps
        // serving every later revert.
        foreach (KeyValuePair<string, FieldSnapshot> entry in Originals)
        {
          entry.Value.WriteTo(FindEffect(entry.Key));
        }

        if (ObjectDB.instance == null)
        {
          return;
        }

        // Added effects are only taken out of the list, and their instances stay in Created so
        // AddEffect can put the same object back.
        foreach (KeyValuePair<string, StatusEffect> entry in Created)
        {
          ObjectDB.instance.m_StatusEffects.Remove(entry.Value);
        }
      }

      /// <summary>Whether the named effect is one this mod made.</summary>
      internal static bool IsCreated(string name) => !string.IsNullOrEmpty(name) && Created.ContainsKey(name);

      /// <summary>
      ///   A copy of an effect this mod modified, with its original fields restored. Null when this
      ///   mod never modified the effect.
      /// </summary>
      internal static StatusEffect OriginalCopy(StatusEffect effect)
      {
        // Looked up by asset name; an effect only added by this mod, or never modified, has no
        // Originals entry and gives null.
        if (effect == null || !Originals.TryGetValue(effect.name, out FieldSnapshot original))
        {
          return null;
        }

        // Instantiate gives the copy Unity's clone name, so the name is set back before the
        // original fields are written onto the copy; the live effect itself is not changed.
        StatusEffect copy = UnityEngine.Object.Instantiate(effect);
        copy.name = effect.name;
        original.WriteTo(copy);
        return copy;
      }

      /// <summary>
      /// Modify groups run before Add groups, so an added effect that copies a game effect gets
      /// that effect with this mod's changes already on it.
      /// </summary>
      private static void Apply()
      {
        List<(string Prefab, List<KeyValuePair<string, StatusEffectDefinition>> Entries)> modifies =
          GroupByPrefab(StatusEffectAction.Modify);
        List<(string Prefab, List<KeyValuePair<string, StatusEffectDefinition>> Entries)> adds =
          GroupByPrefab(StatusEffectAction.Add);
        // The prefabs targeted by Add groups, so ModifyEffect can refuse a Modify group aimed at
        // the same name.
        var addedPrefabs = new HashSet<string>(adds.Select(group => group.Prefab));

        foreach ((string prefab, List<KeyValuePair<string, StatusEffectDefinition>> entries) in modifies)
        {
          // Each group runs inside its own TryApply, so one group that throws does not stop the
          // others.
          TryApply(prefab, entries, () => ModifyEffect(prefab, entries, addedPrefabs.Contains(prefab)));
        }

        // Repeated passes, so an added effect can copy another added one.
        List<(string Prefab, List<KeyValuePair<string, StatusEffectDefinition>> Entries)> pending = adds;
        var appliedAny = true;
        // The loop ends when every group is placed or a whole pass places none. For example, if C
        // copies B, B copies the game effect X, and C is listed first, pass one skips C because B
        // is not in the ObjectDB yet and adds B, and pass two adds C.
        while (pending.Count > 0 && appliedAny)
        {
          appliedAny = false;
          foreach ((string prefab, List<KeyValuePair<string, StatusEffectDefinition>> entries) in pending.ToList())
          {
            string source = ClonedFrom(prefab, entries);
            // A group is ready when it has no source or its source is now in the ObjectDB. Effects
            // this mod adds were taken out by Revert, so they count as sources only once this
            // method has added them again.
            if (!string.IsNullOrEmpty(source) && FindEffect(source) == null)
            {
              continue;
            }

            // The group leaves pending before it is applied, so a group that throws is not retried
            // in a later pass.
            pending.RemoveAll(group => group.Prefab == prefab);
            appliedAny = true;
            TryApply(prefab, entries, () => AddEffect(prefab, entries, source));
          }
        }

        // Whatever remains copies something that never appeared, including groups that copy each
        // other in a cycle, and the warning names each group by its first entry.
        foreach ((string prefab, List<KeyValuePair<string, StatusEffectDefinition>> entries) in pending)
        {
          Logger.LogWarning(
            $"Status effect '{entries[0].Key}' copies {ClonedFrom(prefab, entries)}, which does not exist. " +
            $"{prefab} will not be added.");
        }
      }

      /// <summary>The entries, one list per prefab the action sets, in the order they were added.</summary>
      private static List<(string Prefab, List<KeyValuePair<string, StatusEffectDefinition>> Entries)> GroupByPrefab(
        StatusEffectAction action)
      {
        // Groups keep the order in which their prefab was first seen, and entries keep their order
        // within a group; that is the order WriteEntries applies them in.
        var groups = new List<(string Prefab, List<KeyValuePair<string, StatusEffectDefinition>> Entries)>();
        foreach (KeyValuePair<string, StatusEffectDefinition> entry in Definitions)
        {
          if (entry.Value == null || entry.Value.action != action)
          {
            continue;
          }

          // An entry without a prefab cannot be matched to any effect, so it is logged and left
          // out of every group.
          if (string.IsNullOrEmpty(entry.Value.prefab))
          {
            Logger.LogError(
              $"Status effect '{entry.Key}' has no prefab set, which is the name of the effect " +
              $"{(action == StatusEffectAction.Add ? "to add" : "to change")}. Skipping.");
            continue;
          }

          // A linear search over the groups using an exact, case-sensitive comparison, so 'Rested'
          // and 'rested' form two separate groups.
          int index = groups.FindIndex(group => group.Prefab == entry.Value.prefab);
          if (index < 0)
          {
            groups.Add((
              entry.Value.prefab,
              new List<KeyValuePair<string, StatusEffectDefinition>> { entry }));
            continue;
          }

          groups[index].Entries.Add(entry);
        }

        foreach ((string prefab, List<KeyValuePair<string, StatusEffectDefinition>> entries) in groups)
        {
          // Only a debug note: several entries for one prefab are expected and layered, not an
          // error.
          if (entries.Count > 1)
          {
            Logger.LogDebug(
              $"{prefab} is set by {entries.Count} entries, applied in this order: " +
              $"{string.Join(", ", entries.Select(entry => entry.Key))}.");
          }
        }

        return groups;
      }

      /// <summary>
      ///   What an 'action: Add' group copies, the last one among the entries that name something. If
      ///   they disagree it uses the last one and says so.
      /// </summary>
      private static string ClonedFrom(string prefab,
        List<KeyValuePair<string, StatusEffectDefinition>> entries)
      {
        // Distinct keeps each name at its first position, so the result is the last distinct name
        // in that order; entries naming X and then Y give Y.
        List<string> sources = entries.Select(entry => entry.Value.clonedFrom)
          .Where(source => !string.IsNullOrEmpty(source))
          .Distinct()
          .ToList();
        if (sources.Count > 1)
        {
          Logger.LogWarning(
            $"The entries adding {prefab} copy different effects ({string.Join(", ", sources)}). " +
            $"It copies {sources[sources.Count - 1]}, the last of them.");
        }

        // Null when no entry names a source, which makes Create start from a blank SE_Stats.
        return sources.Count > 0 ? sources[sources.Count - 1] : null;
      }

      /// <summary>
      ///   One group at a time, because they are independent and this way one bad group leaves the
      ///   rest applied.
      /// </summary>
      private static void TryApply(string prefab, List<KeyValuePair<string, StatusEffectDefinition>> entries,
        Action apply)
      {
        try
        {
          // Any exception is logged with the prefab and its entry keys, then swallowed. Changes
          // the group made before throwing stay on the effect.
          apply();
        }
        catch (Exception e)
        {
          Logger.LogError($"Status effect {prefab} ({string.Join(", ", entries.Select(entry => entry.Key))}) " +
            $"could not be applied. Error: {e}");
        }
      }

      /// <summary>
      ///   Adds the group's effect, which is made the first time and reused after. Its fields are reset
      ///   from the copied effect, or the blank baseline, every time before the entries are written.
      /// </summary>
      private static void AddEffect(string prefab, List<KeyValuePair<string, StatusEffectDefinition>> entries,
        string clonedFrom)
      {
        // Used only to name the group in the error below.
        string firstKey = entries[0].Key;

        // Made again when the effect it copies has changed.
        if (Created.TryGetValue(prefab, out StatusEffect existing) && existing != null)
        {
          // CreatedFrom stores an empty string for no source, so null and empty clonedFrom compare
          // equal. When the source has changed, the old instance is dropped from Created and
          // BlankBaselines; Revert has already taken it out of the ObjectDB list.
          if (CreatedFrom[prefab] != (clonedFrom ?? string.Empty))
          {
            Logger.LogInfo(
              $"{prefab} now copies {(string.IsNullOrEmpty(clonedFrom) ? "nothing" : clonedFrom)}, making it " +
              "again.");
            Created.Remove(prefab);
            BlankBaselines.Remove(prefab);
            existing = null;
          }
        }

        // Making a new effect is refused when the name is already in the ObjectDB, such as a game
        // effect, which has to be changed through Modify instead.
        if (existing == null)
        {
          if (FindEffect(prefab) != null)
          {
            Logger.LogError(
              $"Status effect '{firstKey}' wants to add {prefab}, but an effect with that name already exists. " +
              "Change it with 'action: Modify' instead. Skipping.");
            return;
          }

          existing = Create(prefab, clonedFrom);
          // Recorded before the entries are written, so the instance is reused on the next Reapply
          // even if writing the entries throws.
          Created[prefab] = existing;
          CreatedFrom[prefab] = clonedFrom ?? string.Empty;
        }

        // Added to the list again on every Reapply, because Revert removed it.
        ObjectDB.instance.m_StatusEffects.Add(existing);
        // Reset before writing: from a fresh snapshot of the source when there is one, so later
        // changes to the source reach the copy, and otherwise from the blank baseline taken at
        // creation. Without this, values from entries since removed would stay on the reused
        // instance.
        StatusEffect source = string.IsNullOrEmpty(clonedFrom) ? null : FindEffect(clonedFrom);
        (source != null ? FieldSnapshot.Of(source, WrittenFields) : BlankBaselines[prefab]).WriteTo(existing);

        // Bonus lines taken over from the copied tooltip go; WriteEntries adds the current ones.
        existing.m_tooltip = StatusEffectAttributes.WithoutBonusLines(existing.m_tooltip);
        WriteEntries(prefab, existing, entries);
      }

      /// <summary>
      ///   A copy of the effect to clone, or a blank SE_Stats when there is nothing to copy.
      /// </summary>
      private static StatusEffect Create(string prefab, string clonedFrom)
      {
        // With a source, the whole effect is copied with Instantiate. Otherwise an SE_Stats is
        // created, so an effect that copies nothing can still take stat entries.
        StatusEffect source = string.IsNullOrEmpty(clonedFrom) ? null : FindEffect(clonedFrom);
        StatusEffect effect = source != null ? UnityEngine.Object.Instantiate(source) : ScriptableObject.CreateInstance<SE_Stats>();
        effect.name = prefab;
        // Zeroes the private m_nameHash through reflection after the rename, so a hash value kept
        // from the copied effect does not stay with the new one.
        AccessTools.Field(typeof(StatusEffect), "m_nameHash").SetValue(effect, 0);

        // DontUnloadUnusedAsset keeps Unity from unloading the instance while only this class
        // holds it, for example between Revert and the next AddEffect.
        effect.hideFlags = HideFlags.DontUnloadUnusedAsset;
        // The blank baseline is taken after m_name is set, so every reset of an effect without a
        // source gives it its prefab as display name.
        if (source == null)
        {
          effect.m_name = prefab;
          BlankBaselines[prefab] = FieldSnapshot.Of(effect, WrittenFields);
        }

        Logger.LogInfo($"Created status effect {prefab}" +
          (source != null ? $" from {source.name}" : string.Empty) + ".");
        return effect;
      }

      /// <summary>
      ///   Changes an existing effect, remembering its original fields the first time so they can be
      ///   put back.
      /// </summary>
      private static void ModifyEffect(string prefab,
        List<KeyValuePair<string, StatusEffectDefinition>> entries, bool addedHere)
      {
        // Used only to name the group in the messages below.
        string firstKey = entries[0].Key;

        // An effect this mod adds is changed through its 'action: Add' entries.
        if (addedHere)
        {
          Logger.LogError(
            $"Status effect '{firstKey}' modifies {prefab}, which is an effect this mod adds. Put the settings " +
            "on its 'action: Add' entry instead. Skipping.");
          return;
        }

        StatusEffect effect = FindEffect(prefab);
        if (effect == null)
        {
          Logger.LogWarning(
            $"No status effect named {prefab} exists, '{firstKey}' will be skipped. Names are case " +
            "sensitive, RM_StatusEffects_PrintAll lists the ones that exist.");
          return;
        }

        // The Originals entry starts empty and is kept for as long as the process runs;
        // RecordChanges below fills it in from what the entries change.
        if (!Originals.TryGetValue(prefab, out FieldSnapshot original))
        {
          original = new FieldSnapshot();
          Originals.Add(prefab, original);
        }

        // Back to the original before the entries are applied, so changing a file does not stack.
        original.WriteTo(effect);

        // Records what the entries change, so the next revert puts it back.
        FieldSnapshot before = FieldSnapshot.Of(effect, WrittenFields);
        WriteEntries(prefab, effect, entries);
        // The before snapshot was taken after the restore, so the comparison is against the game's
        // values and not against the previous run's results.
        original.RecordChanges(before, effect);
      }

      /// <summary>
      /// Shared by added and modified effects. Every entry goes through
      /// StatusEffectAttributes.Apply in group order, so a later entry overrides fields an earlier
      /// one set, and the maxima are then merged and stored.
      /// </summary>
      private static void WriteEntries(string prefab, StatusEffect effect,
        List<KeyValuePair<string, StatusEffectDefinition>> entries)
      {
        // The icon is looked up once per prefab and passed to each entry; a null icon leaves
        // m_icon alone.
        Sprite icon = LoadIcon(prefab);

        // The last entry that sets a maximum wins.
        float? maxHealth = null;
        float? maxStamina = null;
        float? maxEitr = null;
        foreach (KeyValuePair<string, StatusEffectDefinition> entry in entries)
        {
          StatusEffectAttributes.Apply(effect, entry.Value, icon);
          // ?? keeps the latest non-null value: maxHealth 10, then null, then 25 gives 25, and a
          // maximum set only by the first entry survives the rest.
          maxHealth = entry.Value.maxHealth ?? maxHealth;
          maxStamina = entry.Value.maxStamina ?? maxStamina;
          maxEitr = entry.Value.maxEitr ?? maxEitr;
        }

        // With no maxima there is no StatBonuses entry and no bonus lines. Reapply cleared any old
        // entry, so the effect ends up with no bonus.
        if (maxHealth == null && maxStamina == null && maxEitr == null)
        {
          return;
        }

        // Missing maxima are stored as 0, which DescribeEffect reads back as not set; the key is
        // the stable hash of the prefab name.
        StatBonuses[prefab.GetStableHashCode()] =
          new Vector3(maxHealth ?? 0f, maxStamina ?? 0f, maxEitr ?? 0f);
        // Appended after all entries, so even a tooltip set by the last entry is followed by the
        // bonus lines. The tooltip was restored or stripped beforehand, so lines do not pile up
        // across reapplies.
        StatusEffectAttributes.AddBonusLines(effect, maxHealth, maxStamina, maxEitr);
      }

      private static Sprite LoadIcon(string name)
      {
        // Cached per name, including a null result, so a name without an icon is searched only
        // once. A new icon for a name already cached is not picked up while this process runs.
        if (Icons.TryGetValue(name, out Sprite sprite))
        {
          return sprite;
        }

        Sprite[] sprites = TextureTools.LoadIcons(name, null);
        // Only the first sprite that LoadIcons returns is used.
        sprite = sprites != null && sprites.Length > 0 ? sprites[0] : null;
        Icons[name] = sprite;
        return sprite;
      }

      /// <summary>
      /// Returns null when there is no ObjectDB, no effect list or an empty name. Otherwise it
      /// returns the first effect whose asset name matches exactly, case included.
      /// </summary>
      internal static StatusEffect FindEffect(string name)
      {
        return ObjectDB.instance == null || ObjectDB.instance.m_StatusEffects == null || string.IsNullOrEmpty(name)
          ? null
          : ObjectDB.instance.m_StatusEffects.Find(effect => effect != null && effect.name == name);
      }

      /// <summary>The status effect definitions, by their keys.</summary>
      public static Dictionary<string, StatusEffectDefinition> Definitions =
        new Dictionary<string, StatusEffectDefinition>();

      /// <summary>
      ///   The effects this mod made, by name. Kept between reapplies, so the same instance is reused.
      /// </summary>
      private static readonly Dictionary<string, StatusEffect> Created = new Dictionary<string, StatusEffect>();
      /// <summary>What each made effect is copied from - see <see cref="AddEffect"/>.</summary>
      private static readonly Dictionary<string, string> CreatedFrom = new Dictionary<string, string>();

      /// <summary>
      ///   The fields a blank effect is given, for one copied from nothing. See <see cref="AddEffect"/>.
      /// </summary>
      private static readonly Dictionary<string, FieldSnapshot> BlankBaselines =
        new Dictionary<string, FieldSnapshot>();

      /// <summary>
      ///   The fields as the game wrote them, by effect name, for a change to go back to. One per effect,
      ///   however many entries changed it, so a change over a change still restores what was first
      ///   found.
      /// </summary>
      private static readonly Dictionary<string, FieldSnapshot> Originals =
        new Dictionary<string, FieldSnapshot>();

      /// <summary>Loaded once per name.</summary>
      private static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>();

      /// <summary>
      ///   The maximum health, stamina and eitr each effect adds, by the hash of the effect's name.
      /// </summary>
      internal static readonly Dictionary<int, Vector3> StatBonuses = new Dictionary<int, Vector3>();

      /// <summary>
      ///   The fields a definition can set, snapshotted to reset and restore an effect.
      /// </summary>
      private static readonly string[] WrittenFields =
      {
        "m_name", "m_tooltip", "m_category", "m_icon", "m_flashIcon", "m_cooldownIcon", "m_hidden",
        "m_attributes", "m_startMessageType", "m_startMessage", "m_stopMessageType", "m_stopMessage",
        "m_repeatMessageType", "m_repeatMessage", "m_repeatInterval", "m_ttl", "m_cooldown",
        "m_activationAnimation", "m_tickInterval", "m_healthPerTickMinHealthPercentage", "m_healthPerTick",
        "m_healthUpFront", "m_healthOverTime", "m_healthOverTimeDuration", "m_healthOverTimeInterval",
        "m_healthRegenMultiplier", "m_staminaUpFront", "m_staminaOverTime", "m_staminaOverTimeDuration",
        "m_staminaOverTimeIsFraction", "m_staminaDrainPerSec", "m_staminaRegenMultiplier",
        "m_runStaminaDrainModifier", "m_jumpStaminaUseModifier", "m_attackStaminaUseModifier",
        "m_blockStaminaUseModifier", "m_blockStaminaUseFlatValue", "m_dodgeStaminaUseModifier",
        "m_swimStaminaUseModifier", "m_homeItemStaminaUseModifier", "m_sneakStaminaUseModifier",
        "m_runStaminaUseModifier", "m_eitrUpFront", "m_eitrOverTime", "m_eitrOverTimeDuration",
        "m_eitrRegenMultiplier", "m_adrenalineUpFront", "m_adrenalineModifier", "m_staggerModifier",
        "m_timedBlockBonus", "m_addArmor", "m_armorMultiplier", "m_mods", "m_modifyAttackSkill",
        "m_damageModifier", "m_percentigeDamageModifiers", "m_raiseSkill", "m_raiseSkillModifier",
        "m_skillLevel", "m_skillLevelModifier", "m_skillLevel2", "m_skillLevelModifier2", "m_speedModifier",
        "m_swimSpeedModifier", "m_jumpModifier", "m_maxMaxFallSpeed", "m_fallDamageModifier",
        "m_windMovementModifier", "m_windRunStaminaModifier", "m_noiseModifier", "m_stealthModifier",
        "m_addMaxCarryWeight",
      };
    }
}
