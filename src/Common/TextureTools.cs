/*
 * Dumped textures and loaded overrides share one naming scheme, so a folder copied under another
 * prefab's name is picked up for that prefab. DumpPrefab writes icons as numbered PNGs and
 * material textures as renderer path, material slot and property joined by separators, plus an
 * info file. LoadIcons and ApplyTextureOverrides rebuild the same names to read them back. Every
 * texture goes through a GPU copy in MakeReadable before it is encoded. The PNG encode and decode
 * methods are looked up once, on first use, and cached in static fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace RecipeManager.Common;

/*Texture dumping and loading for prefabs: icons and material textures are written to
 *and read from a per-prefab folder under the texture folder.
 *
 *UnityEngine.ImageConversion is reached through AccessTools reflection rather than
 *called directly.
 */
internal static class TextureTools
{
    internal const string TextureFolderName = "Textures";
    internal const string DumpInfoFileName = "_dump_info.txt";

    /// <summary>
    /// Icon files carry the slot index in m_icons after this prefix, e.g. icon_0.png and
    /// icon_1.png.
    /// </summary>
    private const string IconPrefix = "icon_";
    private const string SingleIconName = "icon.png";    //legacy, pre-multi-slot dumps
    private const string Separator = "__";
    /// <summary>
    /// Name given to a renderer that sits on the prefab root itself.
    /// </summary>
    private const string RootRendererName = "root";

    /*The material texture slots that are dumped and can be replaced. Normal and metallic
     *are linear rather than sRGB data and have to be read that way.
     */
    internal static readonly string[] TextureProperties = new[] { "_MainTex", "_BumpMap", "_MetallicGlossMap", "_EmissionMap" };
    private static readonly HashSet<string> LinearProperties = new HashSet<string> { "_BumpMap", "_MetallicGlossMap" };

    private static MethodInfo encodeToPNGMethod;
    private static MethodInfo loadImageMethod;
    /// <summary>
    /// Set on the first lookup even when it fails, so a missing ImageConversion type is searched
    /// for and logged only once.
    /// </summary>
    private static bool imageConversionResolved;

    /// <summary>
    /// Gives the secondary config directory, then Textures, then a folder named after the prefab.
    /// </summary>
    public static string GetTextureDirectoryPath(string prefabName)
    {
        return Path.Combine(ValConfig.GetSecondaryConfigDirectoryPath(), TextureFolderName, prefabName);
    }

    //Dump every readable icon and material texture on a prefab to disk, so modders have starting points.
    public static int DumpPrefab(GameObject prefab, out string outputDirectory)
    {
        outputDirectory = GetTextureDirectoryPath(prefab.name);
        Directory.CreateDirectory(outputDirectory);

        // Counts only files actually written; skipped or failed textures are neither counted nor
        // listed in the info file.
        int count = 0;
        var info = new System.Text.StringBuilder();
        info.AppendLine("Texture dump for prefab: " + prefab.name);
        info.AppendLine("Copy this folder and rename it to your new item's prefab name to use these as a starting point.");
        info.AppendLine();

        // A prefab with no ItemDrop, or no item data behind it, gives null here and takes the
        // "none" branch below.
        Sprite[] icons = prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_icons;
        if (icons != null && icons.Length > 0)
        {
            info.AppendLine("Icons:");
            for (int i = 0; i < icons.Length; i++)
            {
                if (icons[i] == null)
                {
                    continue;
                }
                // The number is the slot index, so a null slot leaves a gap: icons [a, null, b]
                // give icon_0.png and icon_2.png. LoadIcons stops reading at the first missing
                // number.
                string fileName = string.Format("{0}{1}.png", IconPrefix, i);
                if (WriteTexture(MakeReadable(icons[i]), Path.Combine(outputDirectory, fileName)))
                {
                    count++;
                    info.AppendLine(string.Format("  {0}  (sprite '{1}', {2}x{3})",
                        fileName, icons[i].name, icons[i].textureRect.width, icons[i].textureRect.height));
                }
            }
            info.AppendLine();
        }
        else
        {
            info.AppendLine("Icons: none (prefab has no ItemDrop icons)");
            info.AppendLine();
        }

        info.AppendLine("Material textures:");
        foreach (Renderer renderer in ShaderHelper.GetRenderers(prefab))
        {
            if (renderer == null)
            {
                continue;
            }
            // The same sanitized path is built in ApplyTextureOverrides, so the file names written
            // here are the ones it looks for.
            string rendererPath = SanitizeFileName(GetTransformPath(prefab.transform, renderer.transform));
            Material[] materials = renderer.sharedMaterials;
            for (int materialIndex = 0; materialIndex < materials.Length; materialIndex++)
            {
                Material material = materials[materialIndex];
                if (material == null)
                {
                    continue;
                }
                foreach (string property in TextureProperties)
                {
                    if (!material.HasProperty(property))
                    {
                        continue;
                    }
                    Texture texture = material.GetTexture(property);
                    if (texture == null)
                    {
                        continue;
                    }
                    string fileName = BuildTextureFileName(rendererPath, materialIndex, property);
                    // Normal and metallic slots are copied without sRGB conversion, so their data
                    // values reach the PNG unchanged.
                    if (WriteTexture(MakeReadable(texture, IsLinearProperty(property)), Path.Combine(outputDirectory, fileName)))
                    {
                        count++;
                        info.AppendLine("  " + fileName);
                        // The info file shows the unsanitized path, so the renderer can be found
                        // in the hierarchy even when the file name had characters replaced.
                        info.AppendLine("      renderer: " + GetTransformPath(prefab.transform, renderer.transform) + " (" + renderer.GetType().Name + ")");
                        info.AppendLine(string.Format("      material: {0} [{1}]  shader: {2}",
                            material.name, materialIndex, material.shader?.name));
                        info.AppendLine(string.Format("      source:   {0}x{1}  readable: {2}",
                            texture.width, texture.height, (texture as Texture2D)?.isReadable));
                    }
                }
            }
        }

        // Failing to write the info file is only logged; the textures already written still count.
        try
        {
            File.WriteAllText(Path.Combine(outputDirectory, DumpInfoFileName), info.ToString());
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Could not write " + DumpInfoFileName + ": " + ex.Message);
        }

        return count;
    }

    //Load icons for a prefab from its texture folder. Uses the legacy single icon.png when there is no icon_0.png,
    //otherwise reads the multi-slot naming (icon_0.png, icon_1.png, ...).
    public static Sprite[] LoadIcons(string prefabName, Sprite[] fallback)
    {
        string folder = GetTextureDirectoryPath(prefabName);
        if (!Directory.Exists(folder))
        {
            return fallback;
        }

        var icons = new List<Sprite>();

        string legacyPath = Path.Combine(folder, SingleIconName);
        // The legacy icon.png is read only when icon_0.png is absent, so when both exist the
        // numbered files win.
        if (!File.Exists(Path.Combine(folder, IconPrefix + "0.png")) && File.Exists(legacyPath))
        {
            Sprite legacy = LoadSprite(legacyPath);
            if (legacy != null)
            {
                icons.Add(legacy);
            }
        }

        if (icons.Count == 0)
        {
            // Reads icon_0, icon_1 and so on until the first missing or unreadable file. With
            // icon_0 and icon_1 present and icon_2 missing, two icons are returned.
            for (int i = 0; ; i++)
            {
                string path = Path.Combine(folder, string.Format("{0}{1}.png", IconPrefix, i));
                if (!File.Exists(path))
                {
                    break;
                }
                Sprite sprite = LoadSprite(path);
                if (sprite == null)
                {
                    break;
                }
                icons.Add(sprite);
            }
        }

        // With nothing usable on disk, the caller's own icons come back unchanged.
        if (icons.Count == 0)
        {
            return fallback;
        }

        if (ValConfig.EnableDebugMode.Value)
        {
            Logger.LogInfo(string.Format("Loaded {0} icon(s) for {1} from {2}", icons.Count, prefabName, folder));
        }
        return icons.ToArray();
    }

    //Apply any hand edited texture replacements found on disk to the prefab's materials.
    //Materials are only cloned when an override actually exists, so the shared vanilla materials stay untouched otherwise.
    public static int ApplyTextureOverrides(GameObject prefab, string prefabName)
    {
        string folder = GetTextureDirectoryPath(prefabName);
        if (!Directory.Exists(folder))
        {
            return 0;
        }

        int count = 0;
        foreach (Renderer renderer in ShaderHelper.GetRenderers(prefab))
        {
            if (renderer == null)
            {
                continue;
            }
            string rendererPath = SanitizeFileName(GetTransformPath(prefab.transform, renderer.transform));
            Material[] materials = renderer.sharedMaterials;
            // Stays null until this renderer has its first override, so a renderer with none keeps
            // its shared array and is never assigned to.
            Material[] replacement = null;
            for (int materialIndex = 0; materialIndex < materials.Length; materialIndex++)
            {
                Material material = materials[materialIndex];
                if (material == null)
                {
                    continue;
                }
                foreach (string property in TextureProperties)
                {
                    if (!material.HasProperty(property))
                    {
                        continue;
                    }
                    string path = Path.Combine(folder, BuildTextureFileName(rendererPath, materialIndex, property));
                    if (!File.Exists(path))
                    {
                        continue;
                    }
                    Texture2D texture = LoadTextureFile(path, IsLinearProperty(property));
                    if (texture == null)
                    {
                        continue;
                    }
                    if (replacement == null)
                    {
                        replacement = (Material[])materials.Clone();
                    }
                    // Only the first override for a slot copies the material; later properties for
                    // that slot edit the same copy. _MainTex and _BumpMap for slot 0 make one new
                    // Material with both textures set.
                    if (replacement[materialIndex] == materials[materialIndex])
                    {
                        replacement[materialIndex] = new Material(materials[materialIndex]);
                    }
                    replacement[materialIndex].SetTexture(property, texture);
                    count++;
                    if (ValConfig.EnableDebugMode.Value)
                    {
                        Logger.LogInfo("Applied " + property + " from " + Path.GetFileName(path) + " to " + prefabName);
                    }
                }
            }
            if (replacement != null)
            {
                // The array is swapped in as a whole; slots without an override still point at the
                // original shared materials.
                renderer.sharedMaterials = replacement;
            }
        }
        // Counts textures applied, not materials, so two overrides on one material count as 2.
        return count;
    }

    //Returns a CPU readable copy of any Texture, including render textures and textures whose Read/Write was disabled at import.
    public static Texture2D MakeReadable(Texture source, bool linear)
    {
        if (source == null)
        {
            return null;
        }
        // ReadPixels reads from whatever render texture is active, so the previous one is saved
        // here and put back in finally.
        RenderTexture previous = RenderTexture.active;
        RenderTexture temp = RenderTexture.GetTemporary(source.width, source.height, 0,
            RenderTextureFormat.Default, linear ? RenderTextureReadWrite.Linear : RenderTextureReadWrite.sRGB);
        try
        {
            // Blitting into a temporary render texture lets the GPU copy the source even when it
            // was not imported readable.
            Graphics.Blit(source, temp);
            RenderTexture.active = temp;
            // Always RGBA32, at the source size and without mip maps.
            Texture2D readable = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false);
            readable.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
            readable.Apply();
            return readable;
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Could not create a readable copy of texture '" + source.name + "': " + ex.Message);
            return null;
        }
        finally
        {
            RenderTexture.active = previous;
            // The temporary texture is released even when the copy fails.
            RenderTexture.ReleaseTemporary(temp);
        }
    }

    //Extracts just a sprite's own rectangle out of its atlas, so a dumped icon is a usable PNG on its own.
    public static Texture2D MakeReadable(Sprite sprite)
    {
        if (sprite == null)
        {
            return null;
        }
        // The whole atlas is copied first, without linear handling, and then cut down to the
        // sprite.
        Texture2D atlas = MakeReadable(sprite.texture, false);
        if (atlas == null)
        {
            return null;
        }
        Rect rect = sprite.textureRect;
        int width = Mathf.RoundToInt(rect.width);
        int height = Mathf.RoundToInt(rect.height);
        // When the rect is empty or already covers the whole texture, the full copy is returned as
        // it is.
        if (width <= 0 || height <= 0 || (width == atlas.width && height == atlas.height))
        {
            return atlas;
        }
        try
        {
            Texture2D cropped = new Texture2D(width, height, TextureFormat.RGBA32, false);
            // The rect is rounded to whole pixels: x 12.4 with width 63.6 reads 64 pixels starting
            // at column 12.
            cropped.SetPixels(atlas.GetPixels(Mathf.RoundToInt(rect.x), Mathf.RoundToInt(rect.y), width, height));
            cropped.Apply();
            // The full atlas copy is destroyed only once the crop has worked; if cropping throws,
            // that copy is returned instead.
            UnityEngine.Object.Destroy(atlas);
            return cropped;
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Could not crop sprite '" + sprite.name + "' to its atlas rect: " + ex.Message);
            return atlas;
        }
    }

    private static Sprite LoadSprite(string path)
    {
        Texture2D texture = LoadTextureFile(path, false);
        if (texture == null)
        {
            return null;
        }
        // The sprite spans the whole loaded image, with its pivot at the centre.
        return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
    }

    private static Texture2D LoadTextureFile(string path, bool linear)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }
            byte[] bytes = File.ReadAllBytes(path);
            // The 2x2 size is a placeholder, since LoadImage resizes the texture to the image it
            // decodes. The texture is created with mip maps, and the linear flag decides whether
            // its data is read as sRGB.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear);
            if (!LoadImageData(texture, bytes))
            {
                Logger.LogWarning("'" + path + "' is not a valid image and will be ignored.");
                // A texture that fails to decode is destroyed here, so callers only ever get a
                // loaded texture or null.
                UnityEngine.Object.Destroy(texture);
                return null;
            }
            // The texture is named after its file, so an applied override shows which file it came
            // from.
            texture.name = Path.GetFileNameWithoutExtension(path);
            return texture;
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Could not load texture '" + path + "': " + ex.Message);
            return null;
        }
    }

    private static bool WriteTexture(Texture2D texture, string path)
    {
        if (texture == null)
        {
            return false;
        }
        try
        {
            byte[] png = EncodePng(texture);
            if (png == null)
            {
                return false;
            }
            File.WriteAllBytes(path, png);
            return true;
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Could not write texture to '" + path + "': " + ex.Message);
            return false;
        }
        finally
        {
            // Destroys the texture whether or not the write worked, so callers hand over a fresh
            // copy from MakeReadable and do not use it afterwards.
            UnityEngine.Object.Destroy(texture);
        }
    }

    //Resolve UnityEngine.ImageConversion through AccessTools rather than a direct call into it.
    private static void ResolveImageConversion()
    {
        if (imageConversionResolved)
        {
            return;
        }
        imageConversionResolved = true;
        Type imageConversionType = AccessTools.TypeByName("UnityEngine.ImageConversion");
        if (imageConversionType == null)
        {
            Logger.LogError("UnityEngine.ImageConversion could not be resolved. Texture dumping and loading will not work.");
            return;
        }
        // Either lookup can come back null; EncodePng and LoadImageData then report failure
        // instead of throwing.
        encodeToPNGMethod = AccessTools.Method(imageConversionType, "EncodeToPNG", new[] { typeof(Texture2D) });
        loadImageMethod = AccessTools.Method(imageConversionType, "LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });
    }

    private static byte[] EncodePng(Texture2D texture)
    {
        ResolveImageConversion();
        return encodeToPNGMethod == null ? null : encodeToPNGMethod.Invoke(null, new object[] { texture }) as byte[];
    }

    private static bool LoadImageData(Texture2D texture, byte[] data)
    {
        ResolveImageConversion();
        // Invoke returns the boxed bool from LoadImage; false means the bytes were not a
        // recognised image.
        return loadImageMethod != null && (bool)loadImageMethod.Invoke(null, new object[] { texture, data });
    }

    private static bool IsLinearProperty(string property)
    {
        return LinearProperties.Contains(property);
    }

    /// <summary>
    /// Renderer path, material slot and property are joined by the separator. Renderer
    /// Armature.body, slot 1 and _BumpMap give Armature.body__1___BumpMap.png, with three
    /// underscores because the property name starts with one.
    /// </summary>
    private static string BuildTextureFileName(string rendererPath, int materialIndex, string property)
    {
        return string.Format("{0}{1}{2}{3}{4}.png", rendererPath, Separator, materialIndex, Separator, property);
    }

    //A path relative to the prefab root, so a skinned mesh part named 'body' stays distinguishable from the 'body' child bone.
    private static string GetTransformPath(Transform root, Transform target)
    {
        if (target == null || target == root)
        {
            return RootRendererName;
        }
        var segments = new List<string>();
        // Walks up from the renderer towards the root, leaving the root out, then reverses the
        // list. A body mesh under Armature gives "Armature.body".
        for (Transform current = target; current != null && current != root; current = current.parent)
        {
            segments.Add(current.name);
        }
        segments.Reverse();
        return segments.Count > 0 ? string.Join(".", segments.ToArray()) : RootRendererName;
    }

    /// <summary>
    /// Replaces each character that is not allowed in a file name with '_'. The dots joining the
    /// path segments are kept.
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        foreach (char c in Path.GetInvalidFileNameChars())
        {
            value = value.Replace(c, '_');
        }
        return value;
    }
}
