using System.Collections.Generic;
using Jotunn.Managers;
using RecipeManager.Common;
using RecipeManager.Common.DataObjects;
using UnityEngine;

namespace RecipeManager
{
    /// <summary>
    /// Keeps the piece entries read from configuration and the icons the pieces are given.
    /// </summary>
    internal static class PieceUpdater
    {
        public static Dictionary<string, PieceModification> PiecesToModify = new Dictionary<string, PieceModification>();

        /// <summary>Puts the current piece entries onto the game's pieces.</summary>
        public static void Reapply()
        {
        }

        /// <summary>
        /// The icon a piece made from source gets: the one in Textures/prefab first, then the one given,
        /// then one drawn from the source's model. Null when there is none of these.
        /// </summary>
        public static Sprite IconOf(string prefab, Sprite given, GameObject source)
        {
            Sprite icon = LoadIcon(prefab) ?? given;
            if (icon == null && source != null) icon = RenderManager.Instance.Render(source, RenderManager.IsometricRotation);
            return icon;
        }

        /// <summary>The first icon in Textures/prefab, or null.</summary>
        public static Sprite LoadIcon(string prefab)
        {
            Sprite[] icons = TextureTools.LoadIcons(prefab, null);
            return icons != null && icons.Length > 0 ? icons[0] : null;
        }
    }
}
