/*
 * Cheat console command that reloads the recipe configuration from disk; it ignores its arguments.
 */
using Jotunn.Entities;
using RecipeManager.Common;

namespace RecipeManager
{
    internal class RecipeReloadCommand : ConsoleCommand
    {
        public override string Name => "RM_Recipes_Reload";

        public override string Help => "Resynchronizes recipes.";

        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            ValConfig.Recipes.ReloadFromDisk();
        }
    }
}
