/*
 * Multiplies how many items a smelter makes from one input, using the per-conversion amount from
 * ConversionUpdater.SmelterAmount. The prefix on Smelter.Spawn splits the multiplied total into
 * full stacks it spawns itself and leaves the remainder for the original call. The postfix on
 * GetProcessedQueueSize scales the processed count by the same amount. Users reports smelter
 * conversion entries not being removed that have an amount above 1.
 */
using System.Collections.Generic;
using HarmonyLib;
using RecipeManager.Common;
using RecipeManager.Common.DataObjects;

namespace RecipeManager.Patches;

internal static class SmelterOutputAmount
{
    /// <summary>
    /// Set while the prefix calls Spawn itself, so those nested calls pass through without being
    /// multiplied again.
    /// </summary>
    private static bool spawningFullStack;

    internal static readonly PatchFeature Feature = new(
        "SmelterOutputAmount",
        "How many items a smelter type station makes from one input, set with a conversion's amount.",
        false,
        Users,
        (AccessTools.Method(typeof(Smelter), nameof(Smelter.Spawn)),
            new HarmonyMethod(typeof(SmelterOutputAmount), nameof(SpawnPrefix)), null),
        (AccessTools.Method(typeof(Smelter), nameof(Smelter.GetProcessedQueueSize)), null,
            new HarmonyMethod(typeof(SmelterOutputAmount), nameof(GetProcessedQueueSizePostfix))));

    private static IEnumerable<string> Users()
    {
        foreach (TrackedConversion tracked in ConversionUpdater.TrackedConversions)
            if (tracked.convertType == ConversionType.Smelter && tracked.action != ConversionAction.Remove &&
                tracked.conversions != null &&
                tracked.conversions.Exists(c => c.amount is > 1))
                yield return tracked.key;
    }

    private static void SpawnPrefix(Smelter __instance, string ore, ref int stack)
    {
        if (spawningFullStack) return;
        Smelter.ItemConversion conversion = __instance.GetItemConversion(ore);
        int per = ConversionUpdater.SmelterAmount(__instance, conversion);
        if (per <= 1 || conversion.m_to == null) return;

        int maxStack = System.Math.Max(1, conversion.m_to.m_itemData.m_shared.m_maxStackSize);
        // A long keeps stack times amount from overflowing before it is split into stacks.
        long remaining = (long)stack * per;
        spawningFullStack = true;
        try
        {
            // Example: stack 3, amount 20 and max stack 50 give 60; one stack of 50 is spawned
            // here and 10 is left for the original call.
            for (; remaining > maxStack; remaining -= maxStack) __instance.Spawn(ore, maxStack);
        }
        finally
        {
            // The guard is cleared in finally so a throwing Spawn cannot leave later calls
            // unmultiplied.
            spawningFullStack = false;
        }

        stack = (int)remaining;
    }

    private static void GetProcessedQueueSizePostfix(Smelter __instance, ref int __result)
    {
        if (__result <= 0) return;
        // The ore is read from the smelter's ZDO, with an empty string when none is stored.
        string ore = __instance.m_nview.GetZDO().GetString(ZDOVars.s_spawnOre, "");
        __result *= ConversionUpdater.SmelterAmount(__instance, __instance.GetItemConversion(ore));
    }
}
