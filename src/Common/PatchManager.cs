using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using Jotunn.Managers;

namespace RecipeManager.Common;

/*Patches that only exist because of one specific setting, registered once and switched on or off with it.
 *
 *A feature is on while at least one config asks for it through that setting. Turn
 *the last one off and the patch comes out again; turn one back on and it goes back
 *in, without a restart.
 */
internal class PatchFeature
{
    public readonly string Name;
    public readonly string Purpose;
    public readonly bool ClientOnly;
    private readonly Func<IEnumerable<string>> users;
    private readonly List<(System.Reflection.MethodBase target, HarmonyMethod prefix, HarmonyMethod postfix)> targets;

    public bool Active { get; private set; }

    public PatchFeature(string name, string purpose, bool clientOnly, Func<IEnumerable<string>> users,
        params (System.Reflection.MethodBase target, HarmonyMethod prefix, HarmonyMethod postfix)[] targets)
    {
        Name = name;
        Purpose = purpose;
        ClientOnly = clientOnly;
        this.users = users;
        this.targets = targets.ToList();
    }

    public List<string> Users()
    {
        try
        {
            // Distinct keeps a config named twice from counting twice in the count and in the
            // summary.
            return users().Distinct().ToList();
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Could not tell which configs use the " + Name + " patch. Error: " + ex.Message);
            // A failing callback counts as no users, so Refresh will take an active patch out.
            return new List<string>();
        }
    }

    internal bool Apply(Harmony harmony)
    {
        foreach (var (target, prefix, postfix) in targets)
        {
            // A missing target is logged and skipped. The rest are still patched and the feature
            // is still marked active, so Refresh does not try again on every call.
            if (target == null)
            {
                Logger.LogError("The " + Name + " patch has no method to patch in this version of the game, the settings that need it will not work.");
                continue;
            }
            harmony.Patch(target, prefix: prefix, postfix: postfix);
        }
        Active = true;
        return true;
    }

    internal void Remove(Harmony harmony)
    {
        foreach (var (target, prefix, postfix) in targets)
        {
            if (target == null)
            {
                continue;
            }
            if (prefix != null)
            {
                // Unpatching by the patch method takes out only this feature's patch and leaves
                // any other patch on the same method in place.
                harmony.Unpatch(target, prefix.method);
            }
            if (postfix != null)
            {
                harmony.Unpatch(target, postfix.method);
            }
        }
        Active = false;
    }
}

/*Holds every PatchFeature a config setting can switch on. Registering the same
 *feature twice is a no-op.
 */
internal static class PatchManager
{
    private static readonly List<PatchFeature> Features = new List<PatchFeature>();
    private static Harmony harmony;

    internal static void Register(PatchFeature feature)
    {
        // PatchFeature does not override Equals, so this is a reference check. Two separate
        // instances with the same Name are both kept.
        if (!Features.Contains(feature))
        {
            Features.Add(feature);
        }
    }

    /*Bring every patch into line with the configs that are loaded right now: patch the
     *ones that are wanted and are not in yet, and take out the ones that nothing wants
     *any more. Safe to call as often as the configs change.
     */
    internal static void Refresh()
    {
        // Created on the first Refresh and reused for every later apply and remove.
        harmony ??= new Harmony(RecipeManager.PluginGUID);
        bool headless = GUIManager.IsHeadless();
        foreach (PatchFeature feature in Features)
        {
            List<string> wanted = feature.Users();
            //A client-only patch is left out on a headless server even though a config names it.
            bool want = wanted.Count > 0 && !(feature.ClientOnly && headless);

            // Nothing changes for a feature whose state already matches, so calling this
            // repeatedly never patches the same method twice.
            if (want == feature.Active)
            {
                continue;
            }
            try
            {
                if (want)
                {
                    feature.Apply(harmony);
                    Logger.LogInfo("Enabled the " + feature.Name + " patch, used by " + Summarise(wanted) + ".");
                }
                else
                {
                    feature.Remove(harmony);
                    Logger.LogInfo("Disabled the " + feature.Name + " patch, no config uses it any more.");
                }
            }
            catch (Exception ex)
            {
                // A failure is logged and the loop moves on, so one broken feature does not stop
                // the others from being brought into line.
                Logger.LogError("Could not " + (want ? "apply" : "remove") + " the " + feature.Name + " patch. Error: " + ex);
            }
        }
    }

    private static string Summarise(List<string> users)
    {
        string names = string.Join(", ", users.Take(3));
        // For example, five users give "a, b, c and 2 more"; three or fewer are all listed.
        return users.Count <= 3 ? names : names + " and " + (users.Count - 3) + " more";
    }

    internal static string Describe()
    {
        StringBuilder sb = new StringBuilder();
        bool headless = GUIManager.IsHeadless();
        foreach (PatchFeature feature in Features)
        {
            List<string> wanted = feature.Users();
            string state = feature.Active ? "on" : "off";
            // Explains why a feature that configs ask for is still off on a headless server.
            if (!feature.Active && wanted.Count > 0 && feature.ClientOnly && headless)
            {
                state = "off, only needed where there is a player";
            }
            sb.AppendLine(feature.Name + ": " + state + ". " + feature.Purpose);
            sb.AppendLine(wanted.Count == 0
                ? "  Used by nothing."
                : "  Used by: " + string.Join(", ", wanted));
        }
        return sb.ToString();
    }
}
