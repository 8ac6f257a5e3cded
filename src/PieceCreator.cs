/*
 * Adds new pieces from each entry in PieceUpdater.PiecesToModify whose action is Add and whose
 * prefab name is not yet taken, and registers each with a piece table through Jotunn's
 * PieceManager. Create refuses a name that already exists, then builds the prefab one of two ways:
 * ItemPieces.Build for fromItem, or Copy for clonedFrom. It hands the result to Register, which
 * chooses the tool and adds a CustomPiece. Created holds every prefab name that registered, so
 * calling CreateCustomPieces again passes over those. An exception in one entry is logged, and the
 * loop goes on to the next.
 */
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using RecipeManager.Common;
using RecipeManager.Common.DataObjects;
using UnityEngine;
using Logger = RecipeManager.Common.Logger;

namespace RecipeManager
{
    /// <summary>
    ///   Adds new buildable pieces from pieces.yml.
    ///   A piece either starts from an existing piece, with clonedFrom, or comes from a crafted
    ///   item, with fromItem.
    /// </summary>
    static class PieceCreator
    {
        /// <summary>
        /// The table used when neither the configuration nor the source piece names one. It is also
        /// passed to WorldPieces.FromWorldObject for world objects.
        /// </summary>
        private const string DefaultTool = "Hammer";

        /// <summary>Anyone that asked for a piece that is not there yet gets one now.</summary>
        internal static void CreateCustomPieces()
        {
            // Each entry's key is only used to name the entry in log lines; def.prefab is the name
            // the new prefab gets.
            foreach (var entry in PieceUpdater.PiecesToModify)
            {
                var def = entry.Value;

                if (def == null || def.action != PieceAction.Add)
                    continue;

                if (String.IsNullOrEmpty(def.prefab))
                    continue;

                // A name goes into Created only after AddPiece succeeds, so an entry that failed
                // is tried again on the next call.
                if (Created.Contains(def.prefab))
                    continue;

                // Each entry is tried on its own, so one bad entry does not stop the rest from
                // being created.
                try
                {
                    Create(entry.Key, def);
                }
                catch (Exception e)
                {
                    Logger.LogError($"Piece '{entry.Key}' could not be added. Error: {e}");
                }
            }
        }

        private static void Create(string key, PieceModification def)
        {
            // A name that PrefabManager already knows, from the game or from anywhere else, stops
            // the entry before anything is built.
            if (PrefabManager.Instance.GetPrefab(def.prefab) != null)
            {
                Logger.LogError($"Piece '{key}' wants to add {def.prefab}, but a prefab with that name already exists. " +
                                "Pick a new name, or change it with 'action: Modify'. " +
                                "Skipping.");
                return;
            }

            // When both are set, fromItem wins: an entry with fromItem X and clonedFrom Y is built
            // from X, with a warning.
            var fromItem = !String.IsNullOrEmpty(def.fromItem);

            // Naming both is two answers to one question. fromItem builds a kit, clonedFrom
            // copies a prefab, and one piece cannot be both.
            if (fromItem && !String.IsNullOrEmpty(def.clonedFrom))
                Logger.LogWarning($"Piece '{key}' sets both fromItem and clonedFrom. It is made from " +
                                  $"{def.fromItem}, and clonedFrom is ignored.");

            // Copy never reads mount, so on a cloned piece the setting only produces this warning.
            if (!fromItem && def.mount != null)
                Logger.LogWarning($"Piece '{key}' sets mount, which only applies to a piece made with " +
                                  "fromItem. It is ignored.");

            // Where the new piece borrows its behaviour from.
            GameObject source = null;

            // Both builders report the prefab the piece takes after through source, and Register
            // reads it to find the tool.
            var clone = fromItem
                ? ItemPieces.Build(key, def, out source)
                : Copy(key, def, out source);

            // The last argument is only the name shown in the success log line.
            if (clone != null)
                Register(key, def, clone, source, fromItem ? def.fromItem : def.clonedFrom);
        }

        /// <summary>
        ///   Copies an existing piece. The clone keeps its pieces, sockets and behaviour.
        /// </summary>
        private static GameObject Copy(string key, PieceModification def, out GameObject source)
        {
            // An out parameter must be set on every path, including each early return below.
            source = null;

            if (String.IsNullOrEmpty(def.clonedFrom))
            {
                Logger.LogError($"Piece '{key}' adds {def.prefab} but sets no clonedFrom, the piece to " +
                                $"copy, or fromItem, the item to make it from. Skipping.");
                return null;
            }

            source = PrefabManager.Instance.GetPrefab(def.clonedFrom);

            if (source == null)
            {
                Logger.LogError($"Piece '{key}' copies {def.clonedFrom}, which does not exist. Skipping.");
                return null;
            }

            // A prefab that is not a piece has to be something that can be made buildable.
            var original = source.GetComponent<Piece>();
            // WhyNotBuildable is only asked about prefabs without a Piece. A prefab that already
            // has one is always taken as copyable here.
            var why = original == null ? WorldPieces.WhyNotBuildable(source) : null;

            if (why != null)
            {
                Logger.LogError($"Piece '{key}' copies {def.clonedFrom}, which {why}. Skipping.");
                return null;
            }

            // The copy looks like the piece it was copied from. Only when no icon can be found
            // does the piece go unregistered, rather than standing in the build menu as a blank square.
            var icon = PieceUpdater.IconOf(def.prefab, original != null ? original.m_icon : null, source);

            // The check comes before CreateClonedPrefab, so a missing icon leaves no half-made
            // prefab behind.
            if (icon == null)
            {
                Logger.LogError($"Piece '{key}' copies {def.clonedFrom}, which has no icon or model to " +
                                $"draw one from, and a piece needs one to be built. Put one at " +
                                $"Textures/{def.prefab}/icon.png. Skipping.");
                return null;
            }

            var clone = PrefabManager.Instance.CreateClonedPrefab(def.prefab, source);

            // A piece keeps its game logic and sockets with it.
            if (original != null)
            {
                // The clone has a Piece because its source had one. Only the icon is replaced,
                // with the one IconOf chose.
                clone.GetComponent<Piece>().m_icon = icon;
            }
            else
            {
                // A world object with nothing that builds it is given a Piece and bound to the
                // configured tool, or the Hammer.
                WorldPieces.FromWorldObject(key, clone, icon, PieceTables.CanonicalName(def.pieceTable) ?? DefaultTool);

                // Only a missing requirements entry warns. An empty list is taken as meant.
                if (def.requirements == null)
                    Logger.LogWarning($"Piece '{key}' copies {def.clonedFrom}, which is not a piece, so it " +
                                      "costs nothing to build. Set requirements to give it a cost.");
            }

            return clone;
        }

        /// <summary>
        ///   The new piece goes to the same tool as the piece it was taken from, so it sits with
        ///   the rest of that crafting station's parts in the build menu.
        /// </summary>
        private static void Register(string key, PieceModification def, GameObject clone, GameObject source, string from)
        {
            // A pieceTable on the piece sends it to that tool. Without one it goes to the tool
            // that builds the piece it was taken from, or else the Hammer.
            var tableName = PieceTables.CanonicalName(def.pieceTable);

            // A name CanonicalName cannot resolve is treated as if no pieceTable were set, and a
            // warning is logged.
            if (tableName == null && def.pieceTable != null)
                Logger.LogWarning($"Piece '{key}' sets pieceTable to {def.pieceTable}, which is not a tool " +
                                  "that builds pieces. Use the tool's prefab name, such as Hammer, Hoe or " +
                                  "Cultivator.");

            // The tool is chosen in this order: the configured tool, then the ObjectDB tool whose
            // list holds the source, then any PieceTable asset that holds it. For example, a piece
            // cloned from one in the Cultivator's list, with no pieceTable set, goes to the
            // Cultivator.
            tableName = tableName
                        ?? PieceTables.ToolOf(source)
                        ?? PieceTables.TableNameOf(source);

            if (tableName == null)
            {
                tableName = DefaultTool;

                // Only a source that is a piece warns. A world object was never in a tool, so the
                // Hammer is expected for it.
                if (source.GetComponent<Piece>() != null)
                    Logger.LogWarning($"{source.name} is in no tool, so {def.prefab} is built with the Hammer.");
            }

            // Enabled and AllowedInDungeons are read from the clone's own Piece, so the config
            // passes on the values the copied piece already had.
            var config = new PieceConfig
            {
                PieceTable = tableName,
                Enabled = clone.GetComponent<Piece>().m_enabled,
                AllowedInDungeons = clone.GetComponent<Piece>().m_allowedInDungeons
            };

            // If Jotunn refuses the piece, the clone is destroyed and its name stays out of
            // Created.
            if (!PieceManager.Instance.AddPiece(new CustomPiece(clone, fixReference: false, config)))
            {
                Logger.LogError($"Piece '{key}' could not register {def.prefab}.");
                UnityEngine.Object.Destroy(clone);
                return;
            }

            Created.Add(def.prefab);
            Logger.LogInfo($"Created piece {def.prefab} from {from}, built with {tableName}.");
        }

        /// <summary>Pieces already made.</summary>
        internal static readonly HashSet<string> Created = new HashSet<string>();
    }
}
