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

namespace RecipeManager
{
    // Everything a status effect entry can set, written out on top of what the effect already is.
    // Values left out of an entry keep what the effect currently has.
    internal static class StatusEffectAttributes
    {
        /// <summary>
        /// WithoutBonusLines finds the lines written by AddBonusLines through this prefix, which
        /// all three labels start with.
        /// </summary>
        private const string BonusLineStart = "$item_food_";

        internal static void Apply(StatusEffect effect, StatusEffectDefinition def, Sprite icon)
        {
            string name = Tokens.Resolve(def.name, "rm_se_", def.prefab, string.Empty);
            // A null result means the entry gives no name, so the current name stays. The texts
            // below follow the same rule.
            if (name != null)
            {
                effect.m_name = name;
            }

            string tooltip = Tokens.Resolve(def.tooltip, "rm_se_", def.prefab, "_tooltip");
            if (tooltip != null)
            {
                effect.m_tooltip = tooltip;
            }

            if (def.category != null)
            {
                effect.m_category = def.category;
            }

            // A null icon keeps the current one.
            if (icon != null)
            {
                effect.m_icon = icon;
            }

            Set(ref effect.m_ttl, def.duration);
            Set(ref effect.m_cooldown, def.cooldown);
            Set(ref effect.m_hidden, def.hidden);
            Set(ref effect.m_flashIcon, def.flashIcon);
            Set(ref effect.m_cooldownIcon, def.cooldownIcon);
            Set(ref effect.m_attributes, def.attributes);
            if (def.activationAnimation != null)
            {
                effect.m_activationAnimation = def.activationAnimation;
            }

            StatusEffectMessages messages = def.messages;
            if (messages != null)
            {
                string start = Tokens.Resolve(messages.start, "rm_se_", def.prefab, "_start");
                if (start != null)
                {
                    effect.m_startMessage = start;
                }

                string stop = Tokens.Resolve(messages.stop, "rm_se_", def.prefab, "_stop");
                if (stop != null)
                {
                    effect.m_stopMessage = stop;
                }

                string repeat = Tokens.Resolve(messages.repeat, "rm_se_", def.prefab, "_repeat");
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
                if (HasStats(def))
                {
                    Logger.LogWarning(def.prefab + " is a " + effect.GetType().Name +
                        ", which has none of the stats a status effect entry can set. Only its name, texts, timings and icon are changed.");
                }
                // The fields above are already applied when this returns early.
                return;
            }

            ApplyStats(stats, def);
        }

        // Appends the food bonus lines to the effect's tooltip.
        internal static void AddBonusLines(StatusEffect effect, float? health, float? stamina, float? eitr)
        {
            List<string> lines = new List<string>();
            AddBonusLine(lines, "$item_food_health", health);
            AddBonusLine(lines, "$item_food_stamina", stamina);
            AddBonusLine(lines, "$item_food_eitr", eitr);
            // With no bonus to add, the tooltip is left exactly as it was.
            if (lines.Count == 0)
            {
                return;
            }

            string bonusLines = string.Join("\n", lines);
            // An empty tooltip gets the lines with no leading newline, which is why
            // WithoutBonusLines also checks the very start of the tooltip.
            effect.m_tooltip = string.IsNullOrEmpty(effect.m_tooltip) ?
                bonusLines : effect.m_tooltip + "\n" + bonusLines;
        }

        // Returns the tooltip without the food bonus lines added by AddBonusLines.
        internal static string WithoutBonusLines(string tooltip)
        {
            if (String.IsNullOrEmpty(tooltip))
            {
                return tooltip;
            }

            // A tooltip that starts with the prefix is all bonus lines and comes back empty.
            // Otherwise everything from the first line that begins with the prefix is cut, so
            // "Warm\n$item_food_health: <color=orange>+10</color>" gives "Warm". A line of the
            // effect's own text that begins with the prefix is cut as well.
            int bonusLines = tooltip.StartsWith(BonusLineStart, StringComparison.Ordinal) ?
                0 : tooltip.IndexOf("\n" + BonusLineStart, StringComparison.Ordinal);
            return bonusLines < 0 ? tooltip : tooltip.Substring(0, bonusLines);
        }

        // Writes one line as the label and the signed bonus; a missing or zero bonus is left out.
        private static void AddBonusLine(List<string> lines, string label, float? bonus)
        {
            // A zero bonus, whether 0 or -0, writes nothing.
            if (bonus == null || bonus.Value == 0f)
            {
                return;
            }

            string color = bonus.Value < 0f ? "red" : "orange";

            // "+0.##;-0.##" always shows the sign and at most two decimals, with a point as
            // separator in any locale: 12.5 gives "+12.5" and -3 gives "-3". Negative bonuses are
            // red and positive ones orange.
            lines.Add(label + ": <color=" + color + ">" + bonus.Value.ToString("+0.##;-0.##",
                System.Globalization.CultureInfo.InvariantCulture) + "</color>");
        }

        // Whether the entry sets any of the stats that only an SE_Stats has.
        private static bool HasStats(StatusEffectDefinition def)
        {
            return def.health != null || def.stamina != null || def.staminaUse != null || def.eitr != null ||
                def.adrenaline != null || def.armor != null || def.stagger != null || def.damage != null ||
                def.resistances != null || def.skills != null || def.movement != null ||
                def.noise != null || def.stealth != null || def.carryWeight != null;
        }

        private static void ApplyStats(SE_Stats stats, StatusEffectDefinition def)
        {
            // Each group is only touched when the entry has it, and inside a group every value
            // follows the Set rule.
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
                SetSkill(ref stats.m_modifyAttackSkill, damageValues.skill, def.prefab);
                Set(ref stats.m_damageModifier, damageValues.multiplier);
                if (damageValues.percentByType != null)
                {
                    // The modifiers are copied into a local, changed through ref and stored back,
                    // so the change reaches the effect.
                    HitData.DamageTypes percentByType = stats.m_percentigeDamageModifiers;
                    ItemAttributes.WriteDamage(ref percentByType, damageValues.percentByType);
                    stats.m_percentigeDamageModifiers = percentByType;
                }
            }

            if (def.resistances != null)
            {
                // The whole resistance list is replaced, not merged, so an entry that lists one
                // resistance drops every other resistance the effect had.
                stats.m_mods = ItemAttributes.BuildResistances(def.resistances, def.prefab);
            }

            SkillEffect skillValues = def.skills;
            if (skillValues != null)
            {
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
                    // Axes left out of the entry keep their current value, and the vector is
                    // stored back whole.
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

            Set(ref stats.m_noiseModifier, def.noise);
            Set(ref stats.m_stealthModifier, def.stealth);
            Set(ref stats.m_addMaxCarryWeight, def.carryWeight);
        }

        /// <summary>
        /// Every entry value follows this rule: a value left out (null) keeps the field as it is,
        /// and a given value overwrites it, even when it is 0 or false.
        /// </summary>
        private static void Set<T>(ref T field, T? configured) where T : struct
        {
            if (configured != null)
            {
                field = configured.Value;
            }
        }

        /// <summary>
        /// A null or empty skill name leaves the field alone. A name that cannot be resolved is
        /// warned about and also leaves the field alone.
        /// </summary>
        private static void SetSkill(ref Skills.SkillType field, string configured, string effect)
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
                Logger.LogWarning(effect + " uses the skill " + configured + ", which does not exist. That setting is left as it is.");
            }
        }
    }

// A reference dump of every status effect in the Object DB the way it currently is. Written on demand - the
// command reports 'not available yet' while the object DB does not exist.
    internal class StatusEffectPrintCommand : Jotunn.Entities.ConsoleCommand
    {
        internal const string DumpFileName = "ObjectDBStatusEffects.yaml";

        public override string Name => "RM_StatusEffects_PrintAll";

        public override string Help => "Prints the status effects in the Object DB to a reference file. Usage: RM_StatusEffects_PrintAll [nameFilter]";

        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            // ObjectDB.instance is null until a world is loaded.
            if (ObjectDB.instance == null)
            {
                ItemCommandUtils.Respond("The object DB is not available yet, load into a world first.");
                return;
            }

            // Only the first argument is used. With no argument, every effect is written.
            string filter = (args != null && args.Length > 0) ? args[0] : null;
            string path = Path.Combine(Paths.ConfigPath, "RecipeManager", DumpFileName);

            StatusEffectCollection collection = new StatusEffectCollection();
            foreach (StatusEffect statusEffect in ObjectDB.instance.m_StatusEffects.ToList())
            {
                if (statusEffect == null)
                {
                    continue;
                }

                // The filter is a case-insensitive substring of the prefab name, so "rest" matches
                // "Rested".
                if (filter != null && statusEffect.name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                // Prefab names are the keys, and a second Add with the same name would throw, so
                // the first effect found is kept.
                if (collection.statusEffects.ContainsKey(statusEffect.name))
                {
                    Logger.LogWarning(statusEffect.name + " is in the object DB twice, only the first is written.");
                    continue;
                }

                collection.statusEffects.Add(statusEffect.name, DescribeEffect(statusEffect));
            }

            // StreamWriter overwrites an existing dump and does not create folders, so the
            // RecipeManager folder under the config path must already exist.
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

            ItemCommandUtils.Respond(string.Format("Dumped {0} status effect(s) to {1}", collection.statusEffects.Count, path));
        }

        internal static StatusEffectDefinition DescribeEffect(StatusEffect effect)
        {
            // The tooltip is written without its food bonus lines because those bonuses are
            // written again below as maxHealth, maxStamina and maxEitr; with the lines left in,
            // the dump would carry each bonus twice. Name and duration are always written, even
            // when empty or zero. The activation animation is only written when the effect has a
            // cooldown.
            StatusEffectDefinition def = new StatusEffectDefinition
            {
                action = StatusEffectAction.Modify,
                prefab = effect.name,
                name = effect.m_name,
                tooltip = NullIfEmpty(StatusEffectAttributes.WithoutBonusLines(effect.m_tooltip)),
                category = string.IsNullOrEmpty(effect.m_category) ? null : effect.m_category,
                duration = effect.m_ttl,
                cooldown = effect.m_cooldown == 0f ? null : effect.m_cooldown,
                hidden = effect.m_hidden ? (bool?)true : null,
                flashIcon = effect.m_flashIcon ? (bool?)true : null,
                cooldownIcon = effect.m_cooldownIcon ? (bool?)true : null,
                attributes = effect.m_attributes == 0 ? null : (StatusEffect.StatusAttribute?)effect.m_attributes,
                activationAnimation = effect.m_cooldown != 0f ? effect.m_activationAnimation : null
            };

            // The message block, with its start and stop types, is only written when the effect
            // has at least one message text.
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
                    repeatType = string.IsNullOrEmpty(effect.m_repeatMessage) ? (MessageHud.MessageType?)null : effect.m_repeatMessageType
                };
            }

            // Only an SE_Stats has stats to describe.
            if (effect is SE_Stats stats)
            {
                DescribeStats(stats, def);
            }

            // Food bonuses recorded for this effect.
            if (StatusEffectUpdater.StatBonuses.TryGetValue(effect.NameHash(), out Vector3 bonus))
            {
                def.maxHealth = NonZero(bonus.x);
                def.maxStamina = NonZero(bonus.y);
                def.maxEitr = NonZero(bonus.z);
            }

            return def;
        }

        private static void DescribeStats(SE_Stats stats, StatusEffectDefinition def)
        {
            // The over-time interval is only written when there is health over time to go with it.
            // The regen multiplier counts as default at 1, the rest at 0.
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
                overTimeIsFraction = stats.m_staminaOverTimeIsFraction ? (bool?)true : null,
                drainPerSecond = NonZero(stats.m_staminaDrainPerSec),
                regenMultiplier = NotOne(stats.m_staminaRegenMultiplier),
                runDrain = NonZero(stats.m_runStaminaDrainModifier)
            };
            // overTimeIsFraction is a bool, so it is checked separately from the float values.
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

            // For adrenaline, armor and stagger, 0 counts as the default, including the armor
            // multiplier.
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

            DamageValues damages = DescribeDamage(stats.m_percentigeDamageModifiers);
            // The damage block is written when the multiplier differs from 1 or any percentage is
            // set. The attack skill is only written when the multiplier is not 1.
            if (stats.m_damageModifier != 1f || damages != null)
            {
                def.damage = new DamageEffect
                {
                    skill = stats.m_damageModifier != 1f ? stats.m_modifyAttackSkill.ToString() : null,
                    multiplier = NotOne(stats.m_damageModifier),
                    percentByType = damages
                };
            }

            if (stats.m_mods != null && stats.m_mods.Count > 0)
            {
                def.resistances = stats.m_mods.Select(mod => new DamageResistance { type = mod.m_type, modifier = mod.m_modifier }).ToList();
            }

            // Each skill name is written only next to a nonzero modifier, as the skill type's enum
            // name.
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

            // Any nonzero axis writes all three, so a jump entry copied from the dump sets every
            // axis.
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

            // These three are always assigned, as null when zero.
            def.noise = NonZero(stats.m_noiseModifier);
            def.stealth = NonZero(stats.m_stealthModifier);
            def.carryWeight = NonZero(stats.m_addMaxCarryWeight);
        }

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

            // Null when every type is 0, so no empty damage block is written.
            return Any(describedDamages.damage, describedDamages.blunt, describedDamages.slash, describedDamages.pierce,
                describedDamages.chop, describedDamages.pickaxe, describedDamages.fire, describedDamages.frost,
                describedDamages.lightning, describedDamages.poison, describedDamages.spirit, describedDamages.nonPlayer) ?
                describedDamages : null;
        }

        // Values at their defaults - 0 for most stats, 1 for multipliers - are left out of the dump.
        private static float? NonZero(float value)
        {
            // The comparison is exact: only a value of exactly 0 is left out.
            return value == 0f ? null : value;
        }

        private static float? NotOne(float value)
        {
            return value == 1f ? null : value;
        }

        private static string NullIfEmpty(string value)
        {
            return string.IsNullOrEmpty(value) ? null : value;
        }

        private static bool Any(params float?[] values)
        {
            return values.Any(value => value != null);
        }

        public override List<string> CommandOptionList()
        {
            List<string> names = new List<string>();
            // Before a world is loaded the list is empty, so no names are offered.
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

    internal class StatusEffectReloadCommand : Jotunn.Entities.ConsoleCommand
    {
        public override string Name => "RM_StatusEffects_Reload";

        public override string Help => "Reloads status effects. A change reaches each effect the next time it is given.";

        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            // A connected client gets its status effects from the server, so a local reload is
            // refused.
            if (ConfigChannel.IsConnectedClient())
            {
                ItemCommandUtils.Respond("This game is connected to a server and uses its status effects, change the files on the server instead.");
                return;
            }

            ValConfig.StatusEffects.ReloadFromDisk();
            // The count is of entries loaded, not of effects changed.
            ItemCommandUtils.Respond(string.Format("Reloaded {0} status effect entry(s).", StatusEffectUpdater.Definitions.Count));
        }
    }
}
