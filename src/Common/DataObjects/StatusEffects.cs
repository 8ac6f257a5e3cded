using System.Collections.Generic;

namespace RecipeManager.Common.DataObjects;

/// <summary>What a *StatusEffects.yaml file holds: its entries by name.</summary>
public class StatusEffectCollection
{
    public Dictionary<string, StatusEffectDefinition> statusEffects = new Dictionary<string, StatusEffectDefinition>();
}

public enum StatusEffectAction
{
    Add,
    Modify
}

public class StatusEffectDefinition
{
    public StatusEffectAction action;
    public string prefab;
    public string clonedFrom;
    public string name;
    public string tooltip;
    public string category;
    public bool? flashIcon;
    public bool? cooldownIcon;
    public bool? hidden;
    public StatusEffect.StatusAttribute? attributes;
    public float? duration;
    public float? cooldown;
    public string activationAnimation;
    public StatusEffectMessages messages;
    // Raise the player's totals while the effect is on (the StatusEffectStatBonus patch).
    public float? maxHealth;
    public float? maxStamina;
    public float? maxEitr;
    public HealthEffect health;
    public StaminaEffect stamina;
    public StaminaUseEffect staminaUse;
    public EitrEffect eitr;
    public AdrenalineEffect adrenaline;
    public ArmorEffect armor;
    public StaggerEffect stagger;
    public DamageEffect damage;
    public List<DamageResistance> resistances;
    public SkillEffect skills;
    public MovementEffect movement;
    public float? noise;
    public float? stealth;
    public float? carryWeight;
}

public class StatusEffectMessages
{
    public string start;
    public MessageHud.MessageType? startType;
    public string stop;
    public MessageHud.MessageType? stopType;
    public string repeat;
    public MessageHud.MessageType? repeatType;
    public float? repeatInterval;
}

public class HealthEffect
{
    public float? upFront;
    public float? perTick;
    public float? tickInterval;
    public float? minHealthPercentage;
    public float? overTime;
    public float? overTimeDuration;
    public float? overTimeInterval;
    public float? regenMultiplier;
}

public class StaminaEffect
{
    public float? upFront;
    public float? overTime;
    public float? overTimeDuration;
    public bool? overTimeIsFraction;
    public float? drainPerSecond;
    public float? regenMultiplier;
    public float? runDrain;
}

public class StaminaUseEffect
{
    public float? homeItems;
    public float? jump;
    public float? attack;
    public float? block;
    public float? blockFlat;
    public float? dodge;
    public float? swim;
    public float? sneak;
    public float? run;
}

public class EitrEffect
{
    public float? upFront;
    public float? overTime;
    public float? overTimeDuration;
    public float? regenMultiplier;
}

public class AdrenalineEffect
{
    public float? upFront;
    public float? modifier;
}

public class ArmorEffect
{
    public float? add;
    public float? multiplier;
}

public class StaggerEffect
{
    public float? modifier;
    public float? timedBlockBonus;
}

public class DamageEffect
{
    // The skill whose attacks the multiplier changes.
    public string skill;
    public float? multiplier;
    public DamageValues percentByType;
}

// Skill names, each with its modifier.
public class SkillEffect
{
    public string raise;
    public float? raiseModifier;
    public string level;
    public float? levelModifier;
    public string level2;
    public float? level2Modifier;
}

public class MovementEffect
{
    public float? speed;
    public float? swimSpeed;
    public VectorValues jump;
    public float? maxFallSpeed;
    public float? fallDamage;
    public float? wind;
    public float? windRunStamina;
}

public class VectorValues
{
    public float? x;
    public float? y;
    public float? z;
}
