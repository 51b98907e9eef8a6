/*
 * Finds the table template files of one kind, such as revision, weldment cut list, bend or hole.
 * It reads the running SOLIDWORKS file-location preference for that kind, a semicolon-separated
 * folder list, and takes the templates from the first folder that has any. The stock template is
 * listed first and the rest by name. A missing application, a failing preference read or an
 * unreadable folder each yield no candidates instead of an exception from this code.
 */
using System.IO;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using static System.Linq.Enumerable;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// What a table template in the SOLIDWORKS file locations has to be: the
/// options' preference that names the folders of that kind, the extension of
/// the files of that kind, and the stem SOLIDWORKS itself gives its stock
/// template of that kind, which is first among the candidates.
/// </summary>
internal sealed record TableTemplateKind(
    swUserPreferenceStringValue_e FileLocation,
    string Extension,
    string? StockStem);

/// <summary>
/// All lookups are static and keep no state, so each call reads the preference and the folders
/// again.
/// </summary>
internal static class TableTemplateLocator
{
    internal static readonly TableTemplateKind Revision = new(
        swUserPreferenceStringValue_e.swFileLocationsRevisionTableTemplates,
        ".sldrevtbt",
        StockStem: "standard revision block");

    internal static readonly TableTemplateKind Weldment = new(
        swUserPreferenceStringValue_e.swFileLocationsWeldmentCutListTemplates,
        ".sldwldtbt",
        StockStem: "cut list");

    internal static readonly TableTemplateKind Bend = new(
        swUserPreferenceStringValue_e.swFileLocationsBendTableTemplate,
        ".sldbndtbt",
        StockStem: "bendtable-standard");

    /// <summary>
    /// With no stock stem, hole templates are ordered by path alone.
    /// </summary>
    internal static readonly TableTemplateKind Hole = new(
        swUserPreferenceStringValue_e.swFileLocationsHoleTableTemplates,
        ".sldholtbt",
        StockStem: null);

    /// <summary>
    /// The template to draw a table from: the first candidate the folders the
    /// running SOLIDWORKS is configured to look in give, or null when they
    /// give none.
    /// </summary>
    internal static string? ResolveFor(ISldWorks? swApp, TableTemplateKind kind) =>
        CandidatesFor(swApp, kind).FirstOrDefault();

    /// <summary>
    /// Every template a table of the kind may be drawn from, the stock
    /// template first and the rest by name. Empty when the configured folders
    /// give none.
    /// </summary>
    internal static IReadOnlyList<string> CandidatesFor(ISldWorks? swApp, TableTemplateKind kind) =>
        TemplatesIn(kind, ConfiguredFolders(swApp, kind), folder => FilesIn(folder, kind.Extension) ?? []);

    /// <summary>
    /// Returns the preference string as SOLIDWORKS gives it, which `TemplatesIn` then splits on
    /// semicolons.
    /// </summary>
    private static string? ConfiguredFolders(ISldWorks? swApp, TableTemplateKind kind)
    {
        if (swApp is null)
            return null;
        try
        {
            return swApp.GetUserPreferenceStringValue((int)kind.FileLocation);
        }
        catch (Exception)
        {
            // Any failure of the preference call counts as no folders configured, so
            // `CandidatesFor` returns an empty list.
            return null;
        }
    }

    /// <summary>
    /// The templates of the kind in the first of the folders that has any, in
    /// the order they are tried. Folders with none of the kind are passed over.
    /// </summary>
    internal static IReadOnlyList<string> TemplatesIn(
        TableTemplateKind kind,
        string? configuredFolders,
        Func<string, IEnumerable<string>> filesIn)
    {
        // Null, empty or whitespace-only preferences give no candidates without calling `filesIn`.
        if (string.IsNullOrWhiteSpace(configuredFolders))
            return [];
        foreach (var folder in configuredFolders.Split(';'))
        {
            // Spaces around each entry are trimmed, and entries left empty, such as from "a;;b" or
            // a trailing semicolon, are skipped.
            var location = folder.Trim();
            if (location.Length == 0)
                continue;
            // `Ordered` re-checks the extension, so files from any `filesIn` source are filtered
            // the same way.
            var templates = Ordered(kind, filesIn(location));
            // Later folders are never looked at once one folder yields a template. Templates in
            // two folders are not merged.
            if (templates.Count > 0)
                return templates;
        }
        return [];
    }

    /// <summary>
    /// The file names of the right extension, the stock template first and
    /// the rest by name.
    /// </summary>
    internal static IReadOnlyList<string> Ordered(TableTemplateKind kind, IEnumerable<string> paths) =>
        paths
            .Where(path => path.EndsWith(kind.Extension, StringComparison.OrdinalIgnoreCase))
            .OrderBy(path => IsStock(kind, path) ? 0 : 1)
            .ThenBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// The stem is compared case-insensitively against the file name without its extension, so "Cut
    /// List.sldwldtbt" counts as the stock weldment template.
    /// </summary>
    private static bool IsStock(TableTemplateKind kind, string path) =>
        kind.StockStem is not null &&
        string.Equals(Path.GetFileNameWithoutExtension(path), kind.StockStem, StringComparison.OrdinalIgnoreCase);

    private static IEnumerable<string>? FilesIn(string folder, string extension)
    {
        try
        {
            // A folder that does not exist gives an empty sequence rather than null; only the top
            // folder is searched, not subfolders.
            return Directory.Exists(folder)
                ? Directory.EnumerateFiles(folder, $"*{extension}", SearchOption.TopDirectoryOnly)
                : [];
        }
        catch (Exception)
        {
            // Null stands for a folder that could not be read, and `CandidatesFor` turns it into
            // an empty sequence.
            return null;
        }
    }
}
