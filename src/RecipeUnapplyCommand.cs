/*
 * Cheat console command that reverts the recipe modifications, clears the tracked recipes and
 * tells the player how to apply them again.
 */
using Jotunn.Entities;
using RecipeManager.Common;

namespace RecipeManager
{
    internal class RecipeUnapplyCommand : ConsoleCommand
    {
        public override string Name => "RM_Recipes_Unapply";

        public override string Help => "Removes recipe modifications until the next reload.";

        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            // The revert runs before the tracked recipes are cleared.
            RecipeUpdater.RecipeRevert();
            RecipeUpdater.TrackedRecipes.Clear();
            ItemCommandUtils.Respond("Recipe modifications removed, RM_Recipes_Reload applies them again.");
        }
    }
}
