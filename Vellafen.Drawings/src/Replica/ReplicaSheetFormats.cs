using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Replica;

/// <summary>
///  Which captured sheet format file a reference sheet's format is drawn on. Pure: no SolidWorks objects.
/// </summary>
public static class ReplicaSheetFormats
{
    /// <summary>
    ///  The captured sheet format files by sheet index: only those whose file name is one of this reference's own
    ///  format records, on a sheet the reference has. A captured file that matches no recorded name is left out.
    /// </summary>
    public static IReadOnlyDictionary<int, string> Of(ReferenceRecord record, IEnumerable<string> assetPaths)
    {
        List<string> files = assetPaths.ToList();
        Dictionary<int, string> byIndex = new();

        foreach (ReferenceRecordAsset format in record.SheetFormats)
        {
            // A format record naming a sheet the reference lacks, or a record with no document, is
            // skipped; ids match case sensitively.
            if (record.Document?.Sheets.FirstOrDefault(candidate => string.Equals(candidate.Id, format.Sheet, StringComparison.Ordinal)) is not { } sheet)
            {
                continue;
            }

            // File names match case insensitively, and the first matching asset wins; a later
            // record for the same sheet index overwrites an earlier one.
            if (files.FirstOrDefault(asset => string.Equals(Path.GetFileName(asset), format.FileName, StringComparison.OrdinalIgnoreCase)) is { } path)
            {
                byIndex[sheet.Index] = path;
            }
        }

        return byIndex;
    }

    /// <summary>No captured sheet formats: every sheet carries the template's own format.</summary>
    public static IReadOnlyDictionary<int, string> None { get; } = new Dictionary<int, string>();

    /// <summary>
    ///  The sheet format file a reference sheet is drawn onto: its captured format when the reference had one on it,
    ///  otherwise the format captured on another sheet with the same template name. A wildcard or an empty template
    ///  name gives none.
    /// </summary>
    public static string? For(IReadOnlyDictionary<int, string> formats, DrawingDocumentModel reference, DdmSheet sheet)
    {
        // A format captured on this sheet itself always wins over one shared through the template
        // name.
        if (formats.TryGetValue(sheet.Index, out string? path))
        {
            return path;
        }

        // Without one definite template name, no other sheet can be said to share this sheet's
        // format.
        if (!NamesAFile(sheet.TemplateName))
        {
            return null;
        }

        // A captured format is read off one sheet only, so a sheet with the same template gets the same title block.
        return reference.Sheets
            .Where(other => string.Equals(other.TemplateName, sheet.TemplateName, StringComparison.OrdinalIgnoreCase))
            .Select(other => formats.GetValueOrDefault(other.Index))
            .FirstOrDefault(candidate => candidate != null);
    }

    /// <summary>Whether a template name names one file, rather than being empty or a wildcard.</summary>
    public static bool NamesAFile([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] string? templateName)
        => !string.IsNullOrWhiteSpace(templateName) && templateName.IndexOfAny(Wildcards) < 0;

    private static readonly char[] Wildcards = { '*', '?' };
}
