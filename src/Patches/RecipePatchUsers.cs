/*
 * Shared test for whether a recipe modification or item addition builds a recipe, used by the
 * patch features to list their users.
 */
using RecipeManager.Common.DataObjects;

namespace RecipeManager.Patches;

internal static class RecipePatchUsers
{
    internal static bool Builds(RecipeModification mod) =>
        mod is { action: Action.Modify or Action.Add };

    internal static bool Builds(ItemAddition item) => item is { action: ItemAction.Add };
}
