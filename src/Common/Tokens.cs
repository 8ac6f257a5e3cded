using System;
using Jotunn.Managers;

namespace RecipeManager.Common;

/*Turns a name written in a recipe into the $localization token that Valheim's own
 *label functions expect, and registers the text carried inline with it.
 *
 *Text that is written inline is registered under a token of its own, so its label
 *shows that text rather than a raw token.
 */
internal static class Tokens
{
    //The prefix the inline form is given its token under, so the key says it came from a
    //recipe and carries the prefab it belongs to.
    internal const string ItemPrefix = "rm_item_";
    internal const string StatusEffectPrefix = "rm_se_";
    internal const string PiecePrefix = "rm_piece_";

    /*Returns the token the configured text should be shown as, or null when there is
     *no text. Text that is already a token is returned unchanged, since that is what
     *the game resolves.
     */
    internal static string Resolve(string configured, string prefix, string prefab, string suffix)
    {
        // Null or empty text gives null, and no translation is registered.
        if (string.IsNullOrEmpty(configured))
        {
            return null;
        }
        if (configured.StartsWith("$", StringComparison.Ordinal))
        {
            // Text that already starts with "$" is returned unchanged, and no translation is
            // registered for it.
            return configured;
        }

        // For example, "Big Sword" with ItemPrefix, the prefab "SwordIron" and an empty suffix
        // gives "$rm_item_swordiron". Prefab names that differ only in case share a token.
        string token = "$" + prefix + prefab.ToLowerInvariant() + suffix;
        // The token is passed by ref, and its value after this call is what gets returned.
        LocalizationManager.Instance.GetLocalization().AddTranslation(ref token, configured);
        return token;
    }
}
