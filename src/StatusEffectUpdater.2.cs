namespace RecipeManager;

using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RecipeManager.Common;
using RecipeManager.Common.DataObjects;
using UnityEngine;
using Logger = RecipeManager.Common.Logger;

internal static class StatusEffectUpdater
{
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

    // Revert takes added effects out of ObjectDB before AddEffect puts them back, so each is
    // listed once.
    Revert();
    // Cleared so an effect whose maxima were removed from its file no longer grants them.
    StatBonuses.Clear();
    Apply();
  }

  /// <summary>
  ///   Puts back the original fields of every modified effect and removes the added effects from
  ///   ObjectDB.
  /// </summary>
  public static void Revert()
  {
    foreach (KeyValuePair<string, FieldSnapshot> entry in Originals)
    {
      entry.Value.WriteTo(FindEffect(entry.Key));
    }

    if (ObjectDB.instance == null)
    {
      return;
    }

    foreach (KeyValuePair<string, StatusEffect> entry in Created)
    {
      // Only taken out of the list. The instance stays in Created so the next AddEffect reuses it.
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
    if (effect == null || !Originals.TryGetValue(effect.name, out FieldSnapshot original))
    {
      return null;
    }

    // Unity gives the clone a changed name, so the original name is set back.
    StatusEffect copy = UnityEngine.Object.Instantiate(effect);
    copy.name = effect.name;
    // Only the copy gets the original fields. The live effect keeps its changes.
    original.WriteTo(copy);
    return copy;
  }

  private static void Apply()
  {
    List<(string Prefab, List<KeyValuePair<string, StatusEffectDefinition>> Entries)> modifies =
      GroupByPrefab(StatusEffectAction.Modify);
    List<(string Prefab, List<KeyValuePair<string, StatusEffectDefinition>> Entries)> adds =
      GroupByPrefab(StatusEffectAction.Add);
    var addedPrefabs = new HashSet<string>(adds.Select(group => group.Prefab));

    // Modifies run before adds, so an effect added as a copy of a modified one starts from the
    // modified fields.
    foreach ((string prefab, List<KeyValuePair<string, StatusEffectDefinition>> entries) in modifies)
    {
      // Passing whether the prefab is also added lets a Modify on it be refused with a clear
      // message.
      TryApply(prefab, entries, () => ModifyEffect(prefab, entries, addedPrefabs.Contains(prefab)));
    }

    // Repeated passes, so an added effect can copy another added one.
    List<(string Prefab, List<KeyValuePair<string, StatusEffectDefinition>> Entries)> pending = adds;
    var copied = true;
    // Stops once a pass adds nothing. Groups left over copy an effect that never appears, or copy
    // each other: A copying B and B copying A both stay pending.
    while (pending.Count > 0 && copied)
    {
      copied = false;
      // A copy of the list, because matched groups are removed from pending during the pass.
      foreach ((string prefab, List<KeyValuePair<string, StatusEffectDefinition>> entries) in pending.ToList())
      {
        string source = ClonedFrom(prefab, entries);
        // A group that copies nothing is applied on the first pass.
        if (!string.IsNullOrEmpty(source) && FindEffect(source) == null)
        {
          continue;
        }

        pending.RemoveAll(group => group.Prefab == prefab);
        copied = true;
        // The group counts as done even if TryApply logs a failure, so a bad group is not retried
        // forever.
        TryApply(prefab, entries, () => AddEffect(prefab, entries, source));
      }
    }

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
    var groups = new List<(string Prefab, List<KeyValuePair<string, StatusEffectDefinition>> Entries)>();
    foreach (KeyValuePair<string, StatusEffectDefinition> entry in Definitions)
    {
      if (entry.Value == null || entry.Value.action != action)
      {
        continue;
      }

      if (string.IsNullOrEmpty(entry.Value.prefab))
      {
        Logger.LogError(
          $"Status effect '{entry.Key}' has no prefab set, which is the name of the effect " +
          $"{(action == StatusEffectAction.Add ? "to add" : "to change")}. Skipping.");
        continue;
      }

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
    // Distinct keeps each name at its first place. Entries copying A, then B, then A give [A, B],
    // so B is copied.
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
    string firstKey = entries[0].Key;

    // Made again when the effect it copies has changed.
    if (Created.TryGetValue(prefab, out StatusEffect existing) && existing != null)
    {
      // A copy from nothing is stored as the empty string, so null and empty compare equal here.
      if (CreatedFrom[prefab] != (clonedFrom ?? string.Empty))
      {
        Logger.LogInfo(
          $"{prefab} now copies {(string.IsNullOrEmpty(clonedFrom) ? "nothing" : clonedFrom)}, making it " +
          "again.");
        Created.Remove(prefab);
        // Dropped so a fresh baseline is taken if the new instance is blank.
        BlankBaselines.Remove(prefab);
        existing = null;
      }
    }

    if (existing == null)
    {
      // Only checked when a new instance is made. The reused one was removed from ObjectDB by
      // Revert, so it cannot match here.
      if (FindEffect(prefab) != null)
      {
        Logger.LogError(
          $"Status effect '{firstKey}' wants to add {prefab}, but an effect with that name already exists. " +
          "Change it with 'action: Modify' instead. Skipping.");
        return;
      }

      existing = Create(prefab, clonedFrom);
      Created[prefab] = existing;
      CreatedFrom[prefab] = clonedFrom ?? string.Empty;
    }

    ObjectDB.instance.m_StatusEffects.Add(existing);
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
    StatusEffect source = string.IsNullOrEmpty(clonedFrom) ? null : FindEffect(clonedFrom);
    StatusEffect effect = source != null ? UnityEngine.Object.Instantiate(source) : ScriptableObject.CreateInstance<SE_Stats>();
    effect.name = prefab;
    // Set to 0 after the rename, so whatever hash value the copy carried from its source is reset
    // along with the name.
    AccessTools.Field(typeof(StatusEffect), "m_nameHash").SetValue(effect, 0);

    // The instance lives on between reapplies even while Revert has taken it out of ObjectDB, so
    // Unity's sweep of unused assets must not unload it.
    effect.hideFlags = HideFlags.DontUnloadUnusedAsset;
    if (source == null)
    {
      effect.m_name = prefab;
      // Taken after m_name is set, so a reset keeps the prefab as the display name.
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

    // One snapshot per effect, kept across reapplies, so every apply restores against the same
    // one.
    if (!Originals.TryGetValue(prefab, out FieldSnapshot original))
    {
      original = new FieldSnapshot();
      Originals.Add(prefab, original);
    }

    // Back to the original before the entries are applied, so changing a file does not stack.
    original.WriteTo(effect);

    // Records what the entries change, so the next revert puts it back.
    FieldSnapshot applied = FieldSnapshot.Of(effect, WrittenFields);
    WriteEntries(prefab, effect, entries);
    original.RecordChanges(applied, effect);
  }

  private static void WriteEntries(string prefab, StatusEffect effect,
    List<KeyValuePair<string, StatusEffectDefinition>> entries)
  {
    Sprite icon = LoadIcon(prefab);

    // The last entry that sets a maximum wins.
    float? maxHealth = null;
    float? maxStamina = null;
    float? maxEitr = null;
    foreach (KeyValuePair<string, StatusEffectDefinition> entry in entries)
    {
      StatusEffectAttributes.Apply(effect, entry.Value, icon);
      maxHealth = entry.Value.maxHealth ?? maxHealth;
      maxStamina = entry.Value.maxStamina ?? maxStamina;
      maxEitr = entry.Value.maxEitr ?? maxEitr;
    }

    // With no maxima there is no StatBonuses entry and no bonus lines, which the tooltip lost in
    // AddEffect.
    if (maxHealth == null && maxStamina == null && maxEitr == null)
    {
      return;
    }

    // Health in x, stamina in y, eitr in z. A group setting health 25 and eitr 5 stores (25, 0,
    // 5). The key is the game's stable hash of the name, so it matches across runs.
    StatBonuses[prefab.GetStableHashCode()] =
      new Vector3(maxHealth ?? 0f, maxStamina ?? 0f, maxEitr ?? 0f);
    StatusEffectAttributes.AddBonusLines(effect, maxHealth, maxStamina, maxEitr);
  }

  private static Sprite LoadIcon(string name)
  {
    if (Icons.TryGetValue(name, out Sprite sprite))
    {
      return sprite;
    }

    Sprite[] sprites = TextureTools.LoadIcons(name);
    sprite = sprites != null && sprites.Length > 0 ? sprites[0] : null;
    // A missing icon is cached as null too, so it is not searched for again on every apply.
    Icons[name] = sprite;
    return sprite;
  }

  internal static StatusEffect FindEffect(string name)
  {
    // First exact, case-sensitive match by name. Null when there is no ObjectDB or no name.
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
