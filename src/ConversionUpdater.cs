using System.Collections.Generic;
using RecipeManager.Common.DataObjects;

namespace RecipeManager
{
    /// <summary>
    /// Keeps the station conversion entries read from configuration and what each of them did.
    /// </summary>
    internal static class ConversionUpdater
    {
        public static Dictionary<string, ConversionModification> ConversionsToModify = new Dictionary<string, ConversionModification>();
        public static List<TrackedConversion> TrackedConversions = new List<TrackedConversion>();

        /// <summary>Puts the current conversion entries onto the game's stations.</summary>
        public static void Reapply()
        {
        }

        /// <summary>
        /// How many items the smelter makes from one input of this conversion: the amount of the
        /// last entry that added it to this smelter's prefab, else 1.
        /// </summary>
        public static int SmelterAmount(Smelter smelter, Smelter.ItemConversion conversion)
        {
            if (smelter == null || conversion == null || conversion.m_from == null) return 1;
            string prefab = Utils.GetPrefabName(smelter.gameObject);
            int amount = 1;
            foreach (TrackedConversion tracked in TrackedConversions)
            {
                if (tracked.convertType != ConversionType.Smelter || tracked.action != ConversionAction.Add || tracked.prefab != prefab || tracked.conversions == null) continue;
                ConversionDef def = tracked.conversions.Find(c => c.fromPrefab == conversion.m_from.name);
                if (def?.amount != null) amount = def.amount.Value;
            }
            return amount < 1 ? 1 : amount;
        }
    }
}
