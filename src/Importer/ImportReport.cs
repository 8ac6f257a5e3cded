/*
 * Records what happened to each WackysDatabase file during an import run and turns it into a
 * plain-text report. Callers register each file with Add, fill the returned FileResult directly or
 * through Collect from a WackyNode, and add run-wide lines to General. Render is called once at
 * the end and reads Source, Output, General and every FileResult.
 */
namespace RecipeManager.Importer
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Text;

  /// <summary>
  /// What happened on a run of the importer, per file: what was converted,
  /// what got left out, and what only raised a warning.
  /// </summary>
  internal class ImportReport
  {
    /// <summary>
    /// Source and Output are used only in the report header.
    /// </summary>
    public string Source;
    public string Output;
    public readonly List<FileResult> Files = new List<FileResult>();

    /// <summary>
    /// A thing that happened once for the whole run rather than to one file.
    /// </summary>
    public readonly List<string> General = new List<string>();

    /// <summary>
    /// The result goes into Files at once, so the order of Add calls sets the order of sections in
    /// the report.
    /// </summary>
    public FileResult Add(WackyFile file)
    {
      var result = new FileResult { File = file.RelativePath, Type = file.Type };
      Files.Add(result);
      return result;
    }

    /// <summary>
    /// Merges a node's converted, dropped, unread and invalid entries into one file's result. An
    /// unread field is only kept out of Dropped when sameAsGame is given and returns true for it;
    /// otherwise it is listed with the reason from reasonFor.
    /// </summary>
    public static void Collect(
      FileResult result,
      WackyNode node,
      Func<string, string> reasonFor,
      Func<string, object, bool> sameAsGame = null)
    {
      result.Converted.AddRange(node.AllConverted());
      foreach (var dropped in node.Dropped())
      {
        // Each dropped pair becomes a single "key - reason" line.
        result.Dropped.Add(dropped.Key + " - " + dropped.Value);
      }

      foreach (var (path, field, value) in node.Unread())
      {
        // Left out, but already the game's value, so nothing was lost by it.
        if (sameAsGame != null && sameAsGame(field, value))
        {
          result.Unchanged.Add(path);
        }
        else
        {
          result.Dropped.Add(path + " - " + reasonFor(path));
        }
      }

      foreach (var invalid in node.AllInvalid())
      {
        // Invalid entries are never turned into drops; each is listed as a warning instead.
        result.Warnings.Add(invalid + ", it was left out");
      }
    }

    /// <summary>The report text: a tally at the top, then one section per file.</summary>
    public string Render()
    {
      var report = new StringBuilder();
      report.AppendLine("WackysDatabase import report");
      // Uses local time, not UTC.
      report.AppendLine(string.Format("Written {0:yyyy-MM-dd HH:mm}", DateTime.Now));
      report.AppendLine("Read from: " + Source);
      report.AppendLine("Written to: " + Output);
      report.AppendLine();
      report.AppendLine("Nothing in this folder is loaded until you move it. Check the files and this report, then move the");
      report.AppendLine("Wacky_*.yaml files (and the Textures folder, if there is one) into BepInEx/config/RecipeManager.");
      report.AppendLine("Remove WackysDatabase, or its files, before you do: both mods changing the same things fight each other.");
      report.AppendLine();

      report.AppendLine("Summary");
      // Groups are sorted by the WackyType value, so the summary order follows the enum, not the
      // order files were read.
      foreach (var group in Files.GroupBy(file => file.Type).OrderBy(group => group.Key))
      {
        // A file counts as converted when it has at least one target, even if Skipped is set.
        // Partly is a subset of converted, and converted plus not converted equals the group size.
        // For example, targets counts 1, 2 and 0, with only the second file having drops, give 2
        // converted (1 partly) and 1 not converted.
        var converted = group.Count(file => file.Targets.Count > 0);
        var partly = group.Count(file => file.Targets.Count > 0 && file.Dropped.Count > 0);
        var notConverted = group.Count(file => file.Targets.Count == 0);
        report.AppendLine(string.Format(
          "  {0}: {1} file(s), {2} converted ({3} of them partly), {4} not converted",
          Plural(group.Key), group.Count(), converted, partly, notConverted));
      }

      foreach (var line in General)
      {
        report.AppendLine("  " + line);
      }

      report.AppendLine();
      foreach (var result in Files)
      {
        report.AppendLine("== " + result.File + " (" + result.Type + ")");
        // A null Skipped means the file has no skip reason to show.
        if (result.Skipped != null)
        {
          report.AppendLine("  Not converted: " + result.Skipped);
        }

        foreach (var target in result.Targets)
        {
          report.AppendLine("  Written as " + target);
        }

        foreach (var warning in result.Warnings)
        {
          report.AppendLine("  Warning: " + warning);
        }

        if (result.Converted.Count > 0)
        {
          report.AppendLine("  Converted:");
          foreach (var converted in result.Converted)
          {
            report.AppendLine("    " + converted);
          }
        }

        if (result.Dropped.Count > 0)
        {
          report.AppendLine("  Left out:");
          foreach (var dropped in result.Dropped)
          {
            report.AppendLine("    " + dropped);
          }
        }

        if (result.Unchanged.Count > 0)
        {
          // Unchanged paths are joined onto one line because each one needs no reason.
          report.AppendLine("  Left out, but already the game's value so nothing is lost: " + string.Join(", ", result.Unchanged));
        }

        report.AppendLine();
      }

      return report.ToString();
    }

    private static string Plural(WackyType type)
    {
      switch (type)
      {
        case WackyType.StatusEffect: return "Status effects";
        case WackyType.Unknown: return "Other files";
        // Any other type is shown as its enum name with "s" added.
        default: return type + "s";
      }
    }

    /// <summary>
    /// All lists start empty rather than null, so Collect and Render can add to them and count them
    /// without null checks.
    /// </summary>
    internal class FileResult
    {
      public string File;
      public WackyType Type;
      public string Skipped;
      public List<string> Targets = new List<string>();
      public List<string> Converted = new List<string>();
      public List<string> Dropped = new List<string>();
      public List<string> Unchanged = new List<string>();
      public List<string> Warnings = new List<string>();
    }
  }
}
