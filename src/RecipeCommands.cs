using Jotunn.Entities;
using Jotunn.Managers;
using RecipeManager.Common;
using static RecipeManager.Common.ItemCommandUtils;
using Logger = RecipeManager.Common.Logger;

namespace RecipeManager;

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

internal class RecipeUnapplyCommand : ConsoleCommand
{
    public override string Name => "RM_Recipes_Unapply";

    public override string Help => "Removes recipe modifications until the next reload.";

    public override bool IsCheat => true;

    public override void Run(string[] args)
    {
        // Reverting comes first and clearing after, so the changes stay off until
        // RM_Recipes_Reload tracks them again.
        RecipeUpdater.RecipeRevert();
        RecipeUpdater.TrackedRecipes.Clear();
        Respond("Recipe modifications removed, RM_Recipes_Reload applies them again.");
    }
}
