namespace RecipeManager.Importer;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Every <c>.yml</c> file under a folder, outside the <c>Cache</c> folders, with what each one is.
/// Classification uses the file name together with a fingerprint in the text.
/// </summary>
internal static class WackyFileScanner
{
	/// <summary>Checked in order; the name minus its first letter must start with the pattern and the text must contain the fingerprint.</summary>
	private static readonly (string Pattern, string Text, WackyType Type)[] Patterns =
	{
		("tem_", "m_weight", WackyType.Item),
		("iece_", "piecehammer", WackyType.Piece),
		("ecipe_", "reqs", WackyType.Recipe),
		("reature_", "mob_display_name", WackyType.Creature),
		("ickable_", "itemPrefab", WackyType.Pickable),
		("reebase_", "treeHealth", WackyType.Treebase),
	};

	/// <summary>
	/// Paths are relative to root and sorted without regard to case, so files are imported in the
	/// same order every run.
	/// </summary>
	internal static List<WackyFile> Scan(string root)
	{
		var found = new List<WackyFile>();

		foreach(var full in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
		{
			// Matched on the ending, in any case, so a .yaml file is not included.
			if(!full.EndsWith(".yml", StringComparison.OrdinalIgnoreCase)) continue;

			// The separators after root are trimmed whether or not root ends with one.
			var relative = full.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
			var parts = relative.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

			// a yml inside a Cache folder is WackysDatabase's own output, not a source file
			if(parts.Take(parts.Length - 1).Any(folder => string.Equals(folder, "Cache", StringComparison.OrdinalIgnoreCase))) continue;

			string text;
			try { text = File.ReadAllText(full); }
			catch(Exception e)
			{
				// An unreadable file is kept as Unknown with the error in Text, so it still
				// appears in the list.
				found.Add(new WackyFile { FullPath = full, RelativePath = relative, Type = WackyType.Unknown, Text = "could not be read: " + e.Message });
				continue;
			}

			// Only folders are tested, never the file name itself.
			var inMaterials = parts.Take(parts.Length - 1).Any(folder => string.Equals(folder, "Materials", StringComparison.OrdinalIgnoreCase));
			found.Add(new WackyFile { FullPath = full, RelativePath = relative, Type = Classify(Path.GetFileName(full), text, inMaterials), Text = text });
		}

		found.Sort((a, b) => string.Compare(a.RelativePath, b.RelativePath, StringComparison.OrdinalIgnoreCase));
		return found;
	}

	/// <summary>
	/// Checked in this order: the name patterns with their fingerprints, then status effects, projectiles and area effects by
	/// name, then materials by folder.
	/// </summary>
	private static WackyType Classify(string fileName, string text, bool inMaterials)
	{
		// For example, "Item_Sword.yml" minus its first letter is "tem_Sword.yml", which starts
		// with "tem_". Its text must also contain m_weight.
		foreach(var (pattern, fingerprint, type) in Patterns)
		{
			// the first letter is skipped so that both cases of it match
			if(fileName.Length > pattern.Length && fileName.Substring(1).StartsWith(pattern, StringComparison.OrdinalIgnoreCase) && text.Contains(fingerprint))
				return type;
		}

		// A name starting with SE_ counts only when the text has Status_m_name.
		if(fileName.StartsWith("SE_", StringComparison.OrdinalIgnoreCase) && text.Contains("Status_m_name")) return WackyType.StatusEffect;

		// These are matched anywhere in the name, and only after every fingerprint check has
		// failed.
		if(fileName.IndexOf("projectile", StringComparison.OrdinalIgnoreCase) >= 0) return WackyType.Projectile;
		if(fileName.IndexOf("aoe", StringComparison.OrdinalIgnoreCase) >= 0) return WackyType.Aoe;

		// material yaml carries no type fingerprint, so inside a Materials folder it is the fallback
		return inMaterials ? WackyType.Material : WackyType.Unknown;
	}
}
