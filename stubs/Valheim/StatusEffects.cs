// Stand-in for the game's status effects, SE_Stats, the effect manager SEMan and MessageHud's message types (Valheim can't be had here).
using System;
using System.Collections.Generic;
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    [Flags] public enum StatusAttribute { None = 0, ColdResistance = 1, DoubleImpactDamage = 2, SailingPower = 4 }

    public string m_name = "", m_category = "", m_tooltip = "", m_activationAnimation = "gpower", m_startMessage = "", m_stopMessage = "", m_repeatMessage = "";
    public Sprite m_icon;
    public bool m_flashIcon, m_cooldownIcon, m_hidden;
    public StatusAttribute m_attributes;
    public MessageHud.MessageType m_startMessageType = MessageHud.MessageType.TopLeft, m_stopMessageType = MessageHud.MessageType.TopLeft, m_repeatMessageType = MessageHud.MessageType.TopLeft;
    public float m_repeatInterval, m_ttl, m_cooldown;
    int m_nameHash;

    public int NameHash() => m_nameHash != 0 ? m_nameHash : m_nameHash = name.GetStableHashCode();
}

public class SE_Stats : StatusEffect
{
    public float m_tickInterval, m_healthPerTickMinHealthPercentage, m_healthPerTick, m_healthUpFront, m_healthOverTime, m_healthOverTimeDuration, m_healthOverTimeInterval = 5f, m_healthRegenMultiplier = 1f;
    public float m_staminaUpFront, m_staminaOverTime, m_staminaOverTimeDuration, m_staminaDrainPerSec, m_staminaRegenMultiplier = 1f, m_runStaminaDrainModifier;
    public bool m_staminaOverTimeIsFraction;
    public float m_jumpStaminaUseModifier, m_attackStaminaUseModifier, m_blockStaminaUseModifier, m_blockStaminaUseFlatValue, m_dodgeStaminaUseModifier, m_swimStaminaUseModifier, m_homeItemStaminaUseModifier, m_sneakStaminaUseModifier, m_runStaminaUseModifier;
    public float m_eitrUpFront, m_eitrOverTime, m_eitrOverTimeDuration, m_eitrRegenMultiplier = 1f, m_adrenalineUpFront, m_adrenalineModifier, m_staggerModifier, m_timedBlockBonus, m_addArmor, m_armorMultiplier;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
    public Skills.SkillType m_modifyAttackSkill, m_raiseSkill, m_skillLevel, m_skillLevel2;
    public float m_damageModifier = 1f, m_raiseSkillModifier, m_skillLevelModifier, m_skillLevelModifier2;
    public HitData.DamageTypes m_percentigeDamageModifiers;
    public float m_speedModifier, m_swimSpeedModifier, m_maxMaxFallSpeed, m_fallDamageModifier, m_windMovementModifier, m_windRunStaminaModifier, m_noiseModifier, m_stealthModifier, m_addMaxCarryWeight;
    public Vector3 m_jumpModifier;
}

public class SE_Harpooned : StatusEffect { }

// The effects a character has; each added effect is a copy of the ObjectDB's, as in the game.
public class SEMan
{
    public readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(se => se.NameHash() == nameHash);
    public StatusEffect AddStatusEffect(int nameHash) => AddStatusEffect(ObjectDB.instance.GetStatusEffect(nameHash));

    public StatusEffect AddStatusEffect(StatusEffect statusEffect)
    {
        if (statusEffect == null) return null;
        StatusEffect have = GetStatusEffect(statusEffect.NameHash());
        if (have != null) return have;
        // This stub only copies the effect. The game also sets the copy up for the character it
        // now belongs to.
        StatusEffect copy = UnityEngine.Object.Instantiate(statusEffect);
        copy.name = statusEffect.name;
        m_statusEffects.Add(copy);
        return copy;
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center }
}
