/*
 * Adds maximum health, stamina and eitr from active status effects with a postfix on
 * Player.GetTotalFoodValue. Bonuses are read from StatusEffectUpdater.StatBonuses by status effect
 * name hash, with x, y and z as health, stamina and eitr. Users reports the status effect
 * definitions that set any of the three values.
 */
using System.Collections.Generic;
using HarmonyLib;
using RecipeManager.Common;

namespace RecipeManager.Patches;

internal static class StatusEffectStatBonus
{
    internal static readonly PatchFeature Feature = new(
        "StatusEffectStatBonus",
        "Maximum health, stamina and eitr from a status effect's maxHealth, maxStamina and maxEitr.",
        true,
        Users,
        (AccessTools.Method(typeof(Player), nameof(Player.GetTotalFoodValue)), null,
            new HarmonyMethod(typeof(StatusEffectStatBonus), nameof(GetTotalFoodValuePostfix))));

    private static IEnumerable<string> Users()
    {
        foreach (var entry in StatusEffectUpdater.Definitions)
        {
            var def = entry.Value;
            if (def == null) continue;
            if (def.maxHealth.HasValue || def.maxStamina.HasValue || def.maxEitr.HasValue) yield return entry.Key;
        }
    }

    private static void GetTotalFoodValuePostfix(Player __instance, ref float hp, ref float stamina, ref float eitr)
    {
        // With no registered bonuses, the food totals are left untouched.
        if (StatusEffectUpdater.StatBonuses.Count == 0) return;
        var statusEffects = __instance.GetSEMan()?.GetStatusEffects();
        if (statusEffects == null) return;

        foreach (var se in statusEffects)
        {
            if (se == null) continue;
            if (!StatusEffectUpdater.StatBonuses.TryGetValue(se.NameHash(), out var bonus)) continue;
            hp += bonus.x;
            stamina += bonus.y;
            eitr += bonus.z;
        }

        // Totals are clamped after all bonuses are added, so health never drops below 1 and
        // stamina and eitr never below 0; 25 health with a -40 bonus becomes 1.
        hp = UnityEngine.Mathf.Max(1f, hp);
        stamina = UnityEngine.Mathf.Max(0f, stamina);
        eitr = UnityEngine.Mathf.Max(0f, eitr);
    }
}
