using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Families;
using Vellafen.Shared;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// The formats goal 20's later sheets take.
/// <para>
/// A sheet with its own <c>SheetFormatFile</c> takes it; one without takes the format given for all
/// sheets. A sheet with neither that follows a reference sheet takes a copy of the first sheet's,
/// made once when a later sheet needs one. Any other sheet takes SolidWorks's choice.
/// </para>
/// </summary>
internal sealed class LaterSheetFormat : IDisposable
{
  private const string Folder = "sheet-formats";

  private readonly string? _copiedFormat;   // the format for every sheet without one of its own; null when none
  private readonly string? _firstSheets;              // the first sheet's saved format, for the sheets after it; null when not made

  private LaterSheetFormat(string? copiedFormat, string? firstSheets)
  {
    _copiedFormat = copiedFormat;
    _firstSheets = firstSheets;
  }

  /// <summary>Saves the first sheet's format only when a later sheet will take it — once, here, rather than once per such sheet.</summary>
  public static LaterSheetFormat Of(
      IDrawingDoc drawing, IReadOnlyList<DrawingSheetPlan> sheets, string? copiedFormat, List<string> warnings)
  {
    ArgumentNullException.ThrowIfNull(drawing);
    ArgumentNullException.ThrowIfNull(sheets);

    // Only later sheets can take the first sheet's format, so the first is skipped; the test
    // mirrors Attach's fallback, so a copy is saved just when some sheet will reach it.
    bool copyTheFirst = sheets.Skip(1)
        .Any(s => (s.SheetFormatFile ?? copiedFormat) is null && s.FollowsReferenceSheet is not null);

    return new LaterSheetFormat(copiedFormat, copyTheFirst ? CopyOfTheFirst(drawing, warnings) : null);
  }

  /// <param name="onCopied">Passed on when the sheet takes its own format or the one given for all sheets.</param>
  public bool Attach(
      IDrawingDoc drawing, DrawingSheetPlan sheet, FamilyPaperSize size, double scale, string projection,
      List<string> warnings, Action<string> onCopied)
  {
    string? file = sheet.SheetFormatFile ?? _copiedFormat;

    if (file is null)
    {
      // A sheet that follows a reference sheet takes the first sheet's saved format; any other
      // takes SolidWorks's choice.
      return DrawingSheetSetup.AttachFormat(drawing, sheet.Size, size, scale, projection,
          copiedFormatPath: sheet.FollowsReferenceSheet is null ? null : _firstSheets,
          warnings, templateSource: null, onCopied: NotTheReferences);
    }

    return DrawingSheetSetup.AttachFormat(drawing, sheet.Size, size, scale, projection, file, warnings,
        templateSource: null, onCopied: onCopied);
  }

  /// <summary>Ignores copies: the first sheet's saved format is deleted on <see cref="Dispose"/>, not by the caller.</summary>
  private static readonly Action<string> NotTheReferences = _ => { };

  public void Dispose()
  {
    // Nothing was saved, so there is nothing to delete.
    if (_firstSheets is null) return;

    // A failed delete only leaves a file in the transient folder, so it is traced rather than
    // thrown from Dispose.
    try { File.Delete(_firstSheets); }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
    {
      DrawingTrace.Warn($"the first sheet's saved format '{_firstSheets}' was not deleted: {e.Message}");
    }
  }

  /// <summary>Saves the current sheet's format to a path of the worker's own, for the sheets taken after it.</summary>
  private static string? CopyOfTheFirst(IDrawingDoc drawing, List<string> warnings)
  {
    string folder = VellafenFolders.Current.Transient(Folder);
    // A fresh name per drawing keeps runs sharing the transient folder from overwriting or
    // deleting each other's copies.
    string target = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".slddrt");

    ComRead<bool> saved = ComRead.Attempt(
        "ISheet.SaveFormat", () =>
        {
          // The folder is created inside the attempt, so a failure to create it becomes a warning
          // like a failed save.
          Directory.CreateDirectory(folder);
          return drawing.GetCurrentSheet() is ISheet sheet && sheet.SaveFormat(target);
        });

    // SaveFormat reporting success is not trusted alone; the file must also exist, or the sheets
    // after it would point at a missing format.
    if ((saved.OrNull() ?? false) && File.Exists(target)) return target;

    warnings.Add($"the first sheet's format could not be saved for the sheets after it ({saved.Describe()}), so they take a stock SolidWorks format");
    return null;
  }
}
