using System;
using System.Collections.Generic;
using RecipeManager.Common.DataObjects;
using RecipeManager.Patches;
using UnityEngine;

namespace RecipeManager;

/// <summary>
///     How the yaml fields a recipe modification can leave out are decided, the rules on top
///     of the structure in Common/DataObjects.
/// </summary>
internal static class RecipeFields
{
    internal const int DefaultListSortWeight = 100;
    internal const float DefaultQualityResultAmountMultiplier = 1f;

    /// <summary>
    ///     The scalars of a resolved recipe, gathered so Resolve, Capture and the defaults
    ///     below mean one set of things.
    /// </summary>
    internal struct RecipeSettings
    {
        public bool Enabled;
        public bool UpgradeOnly;
        public int ListSortWeight;
        public float QualityResultAmountMultiplier;

        public static RecipeSettings From(Recipe recipe) => new()
        {
            Enabled = recipe.m_enabled,
            UpgradeOnly = recipe.m_noCraftOnlyUpgrade,
            ListSortWeight = recipe.m_listSortWeight,
            QualityResultAmountMultiplier = recipe.m_qualityResultAmountMultiplier
        };

        public void ApplyTo(Recipe recipe)
        {
            recipe.m_enabled = Enabled;
            recipe.m_noCraftOnlyUpgrade = UpgradeOnly;
            recipe.m_listSortWeight = ListSortWeight;
            recipe.m_qualityResultAmountMultiplier = QualityResultAmountMultiplier;
        }
    }

    /// <param name="modified">what the recipe looked like before this modification was applied, null for an Add</param>
    internal static RecipeSettings Resolve(RecipeModification mod, RecipeSettings? modified)
    {
        var settings = new RecipeSettings();
        // An unset enabled means enabled unless the action is the Action enum's default value.
        settings.Enabled = mod.enabled ?? mod.action != default(Common.DataObjects.Action);
        // An Add with upgradeOnly unset is never upgrade only.
        settings.UpgradeOnly = mod.upgradeOnly ?? modified is { UpgradeOnly: true };
        // Given 50, the weight is 50. If it is unset, a Modify keeps the original's weight and an
        // Add gets 100.
        settings.ListSortWeight = mod.listSortWeight ?? modified?.ListSortWeight ?? DefaultListSortWeight;
        settings.QualityResultAmountMultiplier = mod.qualityResultAmountMultiplier
                                                 ?? modified?.QualityResultAmountMultiplier ??
                                                 DefaultQualityResultAmountMultiplier;
        return settings;
    }

    /// <summary>
    ///     The settings a recipe modification yaml should say, so a recipe round-trips through
    ///     the print commands keeping what they set.
    /// </summary>
    /// <remarks>Defaults come back as null.</remarks>
    internal static void Capture(RecipeSettings settings, RecipeModification into)
    {
        // A null here reads back as enabled only when the action is not the enum default.
        into.enabled = settings.Enabled ? null : false;
        into.upgradeOnly = settings.UpgradeOnly ? true : null;
        into.listSortWeight = settings.ListSortWeight == DefaultListSortWeight ? null : settings.ListSortWeight;
        // The comparison is exact, so any value other than exactly 1 is written out.
        into.qualityResultAmountMultiplier = settings.QualityResultAmountMultiplier ==
                                             DefaultQualityResultAmountMultiplier
            ? null
            : settings.QualityResultAmountMultiplier;
    }

    /// <summary>
    ///     The per ingredient switches a requirement carries, as they should appear on an
    ///     ingredient in a recipe modification yaml.
    /// </summary>
    internal static void Capture(Piece.Requirement requirement, Ingrediant into)
    {
        into.upgraderResource = requirement.m_upgraderResource ? true : null;
        // By default normal ingredients are recovered and upgrader resources are not. Only a value
        // that differs from this is written.
        into.recover = requirement.m_recover == DefaultRecover(requirement.m_upgraderResource)
            ? null
            : requirement.m_recover;
        into.anyOneExtraAmount = requirement.m_extraAmountOnlyOneIngredient == 0
            ? null
            : requirement.m_extraAmountOnlyOneIngredient;
    }

    /// <summary>
    ///     Sets the switches each requirement built from the ingredient list carries, from the
    ///     ingredient first, then from the modified recipe. When none of the built ones is an
    ///     upgrader resource, the modified recipe's upgrader resources are kept.
    /// </summary>
    internal static Piece.Requirement[] ApplyRequirements(Piece.Requirement[] built,
        IList<Ingrediant> ingredients, Piece.Requirement[] modified,
        Func<Piece.Requirement, string> itemName)
    {
        var anyUpgrader = false;
        // ingredients[i] must be the ingredient built[i] was made from. Both lists have the same
        // length and order.
        for (var i = 0; i < built.Length; i++)
        {
            var ingredient = ingredients[i];
            var existing = FindRequirement(modified, ingredient.prefab, itemName);
            // Each switch comes from the ingredient, then from the requirement it replaces, then
            // from the default.
            var upgrader = ingredient.upgraderResource ?? existing?.m_upgraderResource ?? false;
            built[i].m_upgraderResource = upgrader;
            built[i].m_recover = ingredient.recover ?? existing?.m_recover ?? DefaultRecover(upgrader);
            built[i].m_extraAmountOnlyOneIngredient =
                ingredient.anyOneExtraAmount ?? existing?.m_extraAmountOnlyOneIngredient ?? 0;
            anyUpgrader |= upgrader;
        }

        // If even one listed ingredient is an upgrader resource, the original's upgrader resources
        // are all dropped.
        if (anyUpgrader || modified == null) return built;
        // Upgrader resources left out of the ingredients are kept, as copies.
        var requirements = new List<Piece.Requirement>(built);
        foreach (var requirement in modified)
            if (requirement is { m_upgraderResource: true })
                requirements.Add(Copy(requirement));
        return requirements.ToArray();
    }

    private static bool DefaultRecover(bool upgraderResource) => !upgraderResource;

    internal static Piece.Requirement FindRequirement(Piece.Requirement[] requirements, string prefab,
        Func<Piece.Requirement, string> itemName)
    {
        // A null list or name finds nothing. If two requirements share an item, the first one is
        // returned.
        if (requirements == null || prefab == null) return null;
        foreach (var requirement in requirements)
            if (requirement != null && itemName(requirement) == prefab)
                return requirement;
        return null;
    }

    private static Piece.Requirement Copy(Piece.Requirement requirement) => new()
    {
        m_resItem = requirement.m_resItem,
        m_amount = requirement.m_amount,
        m_extraAmountOnlyOneIngredient = requirement.m_extraAmountOnlyOneIngredient,
        m_amountPerLevel = requirement.m_amountPerLevel,
        m_upgraderResource = requirement.m_upgraderResource,
        m_recover = requirement.m_recover
    };
}
