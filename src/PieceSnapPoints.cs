/*
 * Gives a prefab snap points, which are child GameObjects tagged snappoint, from a list of
 * positions, from its model's bounding box, or from both. Apply gathers the wanted points,
 * TakeAway clears the prefab's current points, and then new inactive children are added and
 * recorded in Added. Added and Hidden are static and outlive each call, so RevertAll can destroy
 * every added point and retag every hidden one. Describe reads a piece's existing points back into
 * the settings shape, using the same text form for positions that TryParse accepts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RecipeManager.Common.DataObjects;
using UnityEngine;
using Logger = RecipeManager.Common.Logger;

namespace RecipeManager
{
    /// <summary>
    ///   Snap points that pieces.yml gives a piece, listed or worked out from its model.
    ///
    ///   Points RecipeManager adds are tracked so they can be taken back, and points a prefab
    ///   already had are hidden rather than destroyed, so a revert can show them again.
    /// </summary>
    static class PieceSnapPoints
    {
        /// <summary>Points a prefab already had, kept apart instead of destroyed,
        /// so a revert can show them again.</summary>
        private static readonly List<GameObject> Hidden = new List<GameObject>();

        /// <summary>Every point RecipeManager gave a prefab, so a later load can take them back.</summary>
        private static readonly List<GameObject> Added = new List<GameObject>();

        /// <summary>Pieces that have already been told about, so the log line happens once.</summary>
        private static readonly HashSet<string> Announced = new HashSet<string>();

        /// <summary>The tag a snap point carries.</summary>
        private const string Tag = "snappoint";

        /// <summary>What a listed point is called when it has no name.</summary>
        private const string DefaultName = "_snappoint";

        /// <summary>
        ///   Takes away every point RecipeManager gave a prefab, and shows again any it hid.
        /// </summary>
        internal static void RevertAll()
        {
            // The true argument lets Unity destroy an object that belongs to an asset, as a
            // prefab's child can.
            foreach (var point in Added.ToList())
            {
                // A point whose prefab has since been destroyed compares equal to null and is
                // skipped.
                if (point != null)
                    UnityEngine.Object.DestroyImmediate(point, true);
            }

            Added.Clear();

            foreach (var point in Hidden.ToList())
            {
                // Hidden points were only untagged, never moved or disabled, so giving the tag
                // back is enough to restore them.
                if (point != null)
                    point.tag = Tag;
            }

            Hidden.Clear();
        }

        internal static void Apply(string key, GameObject prefab, SnapPointSettings s)
        {
            // Generated points come first, and listed points are added after them. For example,
            // Ends on a tall model plus one listed point gives three points.
            var wanted = new List<(string Name, Vector3 Local)>();

            if (s.generate != null)
                wanted.AddRange(Generate(key, prefab, s.generate.Value));

            foreach (var point in s.points ?? new List<SnapPoint>())
            {
                if (point == null)
                    continue;

                if (!TryParse(point.position, out var local))
                {
                    Logger.LogWarning($"Piece modification '{key}' gives {prefab.name} a snap point at " +
                                      $"'{point.position}', which is not a position. Write it as x, y, z " +
                                      "in metres from the piece's origin, such as 0, 1.5, 0. It is left out.");
                    continue;
                }

                // Names are not checked for repeats, so two unnamed points both get DefaultName.
                wanted.Add((String.IsNullOrEmpty(point.name) ? DefaultName : point.name, local));
            }

            // Runs after the list is built and even when it is empty, so Apply always replaces the
            // prefab's points and never adds to them. An empty list leaves the prefab with none.
            TakeAway(prefab);

            foreach (var (name, local) in wanted)
            {
                var point = new GameObject(name);

                // The point is inactive and carries the tag and the prefab's layer. SetParent with
                // false keeps the position set next as an offset from the prefab's origin.
                point.SetActive(false);
                point.tag = Tag;
                point.layer = prefab.layer;
                point.transform.SetParent(prefab.transform, false);
                point.transform.localPosition = local;

                // Recorded so that TakeAway and RevertAll can tell this point from one the prefab
                // had of its own.
                Added.Add(point);
            }

            // One unnamed point at 0, 1.5, 0 gives ": _snappoint at 0, 1.5, 0".
            var summary = wanted.Count > 0
                ? ": " + String.Join("; ", wanted.Select(p => $"{p.Name} at {Format(p.Local)}"))
                : ", it has none now";

            // HashSet.Add returns true only the first time a prefab name is seen. RevertAll does
            // not clear Announced, so later applies log at debug level.
            if (Announced.Add(prefab.name))
                Logger.LogInfo($"Piece modification '{key}' gave {prefab.name} {wanted.Count} snap point" +
                               $"{(wanted.Count == 1 ? "" : "s")}{summary}");
            else
                Logger.LogDebug($"Gave {prefab.name} its snap points again{summary}");
        }

        /// <summary>
        ///   Reads a piece's own sockets, in the shape pieces.yml writes, so an
        ///   editor can populate itself from one that already has points.
        /// </summary>
        internal static SnapPointSettings Describe(Piece piece)
        {
            var points = new List<Transform>();
            // The game's GetSnapPoints fills the list with the piece's socket transforms.
            piece.GetSnapPoints(points);

            // Null rather than an empty setting, so a caller can tell that the piece has no
            // points.
            if (points.Count == 0)
                return null;

            return new SnapPointSettings
            {
                points = points
                    .Select(point => new SnapPoint { name = point.name, position = Format(point.localPosition) })
                    .ToList()
            };
        }

        /// <summary>
        ///   Takes the snap points off a prefab. A point RecipeManager gave is destroyed; any other is
        ///   untagged and kept, so a revert can show it again.
        /// </summary>
        private static void TakeAway(GameObject prefab)
        {
            var found = new List<GameObject>();

            // Only direct children are checked; a tagged object deeper down is left alone. The
            // points are gathered first because removing children while iterating the transform
            // would change what is being iterated.
            foreach (Transform child in prefab.transform)
            {
                if (child.CompareTag(Tag))
                    found.Add(child.gameObject);
            }

            foreach (var point in found)
            {
                // Remove returns true only for a point RecipeManager added, so those are the only ones
                // destroyed.
                if (Added.Remove(point))
                {
                    UnityEngine.Object.DestroyImmediate(point, true);
                }
                else
                {
                    // Untag first, or a reload would find it as a point again.
                    point.tag = "Untagged";
                    Hidden.Add(point);
                }
            }
        }

        /// <summary>
        ///   Points on a model's bounding box: its two ends along the longest side, the middle of
        ///   each of its six faces, or its eight corners.
        /// </summary>
        private static List<(string Name, Vector3 Local)> Generate(string key, GameObject prefab, SnapPointShape shape)
        {
            var points = new List<(string Name, Vector3 Local)>();

            // With no drawn mesh, no points are generated, but listed points still apply.
            if (!ModelBounds(prefab, out var box))
            {
                Logger.LogWarning($"Piece modification '{key}' works out snap points from the model of " +
                                  $"{prefab.name}, which shows nothing. List them under points instead.");
                return points;
            }

            var low = box.min;
            var high = box.max;
            var mid = box.center;

            switch (shape)
            {
                case SnapPointShape.Ends:
                    // Ties favour y, then x. A size of 1, 4, 1 gives top and bottom points; a size
                    // of 3, 1, 2 gives the two ends along x.
                    var size = box.size;

                    if (size.y >= size.x && size.y >= size.z)
                    {
                        points.Add(("$hud_snappoint_top", new Vector3(mid.x, high.y, mid.z)));
                        points.Add(("$hud_snappoint_bottom", new Vector3(mid.x, low.y, mid.z)));
                    }
                    else if (size.x >= size.z)
                    {
                        points.Add(("$hud_snappoint_end 1", new Vector3(low.x, mid.y, mid.z)));
                        points.Add(("$hud_snappoint_end 2", new Vector3(high.x, mid.y, mid.z)));
                    }
                    else
                    {
                        points.Add(("$hud_snappoint_end 1", new Vector3(mid.x, mid.y, low.z)));
                        points.Add(("$hud_snappoint_end 2", new Vector3(mid.x, mid.y, high.z)));
                    }

                    break;

                // The four edge points go round the model: minus z, plus x, plus z, minus x.
                case SnapPointShape.Faces:
                    points.Add(("$hud_snappoint_top", new Vector3(mid.x, high.y, mid.z)));
                    points.Add(("$hud_snappoint_bottom", new Vector3(mid.x, low.y, mid.z)));
                    points.Add(("$hud_snappoint_edge 1", new Vector3(mid.x, mid.y, low.z)));
                    points.Add(("$hud_snappoint_edge 2", new Vector3(high.x, mid.y, mid.z)));
                    points.Add(("$hud_snappoint_edge 3", new Vector3(mid.x, mid.y, high.z)));
                    points.Add(("$hud_snappoint_edge 4", new Vector3(low.x, mid.y, mid.z)));
                    break;

                case SnapPointShape.Corners:
                    // The top four corners come first, then the bottom four, each going low x low
                    // z, high x low z, high x high z, low x high z. The $ names are localization
                    // tokens kept as text.
                    foreach (var (name, y) in new[] { ("$hud_snappoint_top", high.y), ("$hud_snappoint_bottom", low.y) })
                    {
                        points.Add(($"{name} $hud_snappoint_corner 1", new Vector3(low.x, y, low.z)));
                        points.Add(($"{name} $hud_snappoint_corner 2", new Vector3(high.x, y, low.z)));
                        points.Add(($"{name} $hud_snappoint_corner 3", new Vector3(high.x, y, high.z)));
                        points.Add(($"{name} $hud_snappoint_corner 4", new Vector3(low.x, y, high.z)));
                    }

                    break;
            }

            return points;
        }

        /// <summary>
        ///   The model's bounds in the prefab's own space, so the points land where a hand-written
        ///   one would. Renderers that are disabled, or under an inactive object, are left out.
        /// </summary>
        private static bool ModelBounds(GameObject prefab, out Bounds box)
        {
            // The out value is set up front so that it is assigned even when nothing is found.
            box = default;

            var found = false;
            var root = prefab.transform;
            var toLocal = root.worldToLocalMatrix;

            // Inactive children are included here and filtered by Shown, which does not test the
            // root itself, so a prefab whose root is inactive still has bounds.
            foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                var mesh = MeshOf(renderer);

                if (mesh == null || !renderer.enabled || !Shown(renderer.transform, root))
                    continue;

                // The renderer's own local-to-world matrix followed by the root's world-to-local
                // matrix takes a mesh-space point into the prefab's space.
                var meshToPrefab = toLocal * renderer.transform.localToWorldMatrix;
                var min = mesh.bounds.min;
                var max = mesh.bounds.max;

                // All eight corners are transformed because after a rotation the min and max
                // corners alone no longer bound the box. Bit 1 picks x, bit 2 picks y and bit 4
                // picks z, so corner 5 is max x, min y, max z.
                for (var corner = 0; corner < 8; corner++)
                {
                    var point = meshToPrefab.MultiplyPoint3x4(new Vector3(
                        (corner & 1) == 0 ? min.x : max.x,
                        (corner & 2) == 0 ? min.y : max.y,
                        (corner & 4) == 0 ? min.z : max.z));

                    if (found)
                    {
                        box.Encapsulate(point);
                    }
                    else
                    {
                        // The box starts at the first point with zero size, not at the origin that
                        // a default Bounds would include.
                        box = new Bounds(point, Vector3.zero);
                        found = true;
                    }
                }
            }

            return found;
        }

        /// <summary>
        ///   The mesh a renderer draws, whether skinned or taken from its MeshFilter.
        /// </summary>
        private static Mesh MeshOf(Renderer renderer)
        {
            if (renderer is SkinnedMeshRenderer skinned)
                return skinned.sharedMesh;

            // Renderers other than skinned and mesh renderers, such as particle or line renderers,
            // give no mesh and are skipped.
            if (!(renderer is MeshRenderer))
                return null;

            var filter = renderer.GetComponent<MeshFilter>();

            return filter != null ? filter.sharedMesh : null;
        }

        /// <summary>
        ///   Off when the part or anything between it and the root is inactive.
        /// </summary>
        private static bool Shown(Transform part, Transform root)
        {
            // A part that is not under root climbs to null and counts as shown.
            while (part != null && part != root)
            {
                if (!part.gameObject.activeSelf)
                    return false;

                part = part.parent;
            }

            return true;
        }

        private static bool TryParse(string text, out Vector3 position)
        {
            position = Vector3.zero;

            // Commas and spaces both split, with empty entries dropped, so "0, 1.5, 0" and "0 1.5
            // 0" each give three parts. "0, 1.5" gives two parts and fails.
            var parts = (text ?? "").Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length != 3)
                return false;

            var values = new float[3];

            for (var i = 0; i < 3; i++)
            {
                // The invariant culture means only a point is read as the decimal mark, whatever
                // the machine's settings.
                if (!Single.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
                    return false;
            }

            position = new Vector3(values[0], values[1], values[2]);
            return true;
        }

        private static string Format(Vector3 position) =>
            Format(position.x) + ", " + Format(position.y) + ", " + Format(position.z);

        private static string Format(float value)
        {
            // Rounded to three places, with negative zero written as 0.
            var rounded = (float)Math.Round(value, 3);

            // Rounding can give negative zero, and negative zero equals 0f, so this assignment
            // writes a plain 0. For example, -0.0001 becomes "0". The format "0.###" drops
            // trailing zeros, so 1.5 is written as "1.5".
            if (rounded == 0f)
                rounded = 0f;

            return rounded.ToString("0.###", CultureInfo.InvariantCulture);
        }
    }
}
