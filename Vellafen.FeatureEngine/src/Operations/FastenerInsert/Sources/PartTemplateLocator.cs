using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.FastenerInsert.Sources;

/// <summary>
/// Finds a part template the host can create a part from.
///
/// The default-part-template preference comes first because it names the template a human actually chose; then the
/// folders the user's template-location preference names; then conventional roots found without asking.
/// </summary>
internal static class PartTemplateLocator
{
    /// <summary>
    /// The extension of a part template: a part file saved as a template.
    /// </summary>
    private const string TemplateSearchPattern = "*.prtdot";

    /// <summary>
    /// <c>Part.prtdot</c> — the blank-part template, preferred over a same-directory peer.
    /// </summary>
    private const string PreferredTemplateStem = "part";

    /// <summary>
    /// The SolidWorks data folder, installed under <c>ProgramData</c>.
    /// </summary>
    private const string SolidWorksDataFolder = "SOLIDWORKS";

    /// <summary>
    /// The install's document data subfolder.
    /// </summary>
    private const string InstallDataFolder = "data";

    /// <summary>
    /// Where templates live under the install: <c>&lt;install&gt;\data\templates</c>.
    /// </summary>
    private const string InstallTemplatesFolder = "templates";

    /// <summary>
    /// The install's language folder, <c>&lt;install&gt;\lang\&lt;language&gt;\</c>, which can also carry templates.
    /// Searched recursively, so the locale subdirectory is not named.
    /// </summary>
    private const string InstallTutorialFolder = "lang";

    /// <summary>
    /// Separator between the folders recorded in the template-location preference.
    /// </summary>
    private const char TemplateFolderSeparator = ';';

    /// <summary>
    /// How deep a templates tree is searched — the bound is what keeps a misconfigured folder from walking something huge.
    /// </summary>
    private const int MaxTemplateScanDepth = 3;

    /// <summary><c>swDefaultTemplatePart</c>.</summary>
    private const int SwDefaultTemplatePart = 8;

    /// <summary><c>swFileLocationsDocumentTemplates</c>.</summary>
    private const int SwFileLocationsDocumentTemplates = 6;

    /// <summary>
    /// Resolve the part template for the session.
    /// </summary>
    /// <returns>
    /// A path to an existing file, or <see langword="null"/> when no template can be located — the caller then
    /// reports that reason rather than burning <c>NewDocument</c> on template "".
    /// </returns>
    internal static string? Resolve(ISldWorks? swApp)
        => Resolve(swApp, ConventionalRoots(swApp));

    /// <summary>
    /// The resolution itself, with the conventional roots injected.
    /// </summary>
    /// <remarks>
    /// Order encodes trust: the preference-named file, then anything the user's own template folders hold, then
    /// folders nobody configured.
    /// </remarks>
    internal static string? Resolve(ISldWorks? swApp, IEnumerable<string> roots)
    {
        // The default-template preference wins only if the file exists; a stale preference falls
        // through to the folder scan.
        string? preferred = ReadPreference(swApp, SwDefaultTemplatePart);
        if (!string.IsNullOrWhiteSpace(preferred) && File.Exists(preferred))
            return preferred;

        // User-configured folders are scanned before the conventional roots; the first folder
        // holding any template ends the search.
        foreach (string folder in ConfiguredTemplateFolders(swApp).Concat(roots))
        {
            string? template = FirstTemplateIn(folder);
            if (template != null) return template;
        }

        return null;
    }

    /// <summary>
    /// The folders the user's preferences name, in the order SolidWorks records them.
    /// </summary>
    private static IEnumerable<string> ConfiguredTemplateFolders(ISldWorks? swApp)
    {
        string? recorded = ReadPreference(swApp, SwFileLocationsDocumentTemplates);
        // Empty entries and whitespace are dropped, so "a;;b ;" yields "a" and "b".
        return string.IsNullOrWhiteSpace(recorded)
            ? (IEnumerable<string>)Array.Empty<string>()
            : recorded.Split(TemplateFolderSeparator, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0);
    }

    /// <summary>
    /// Folders that hold templates when nothing was configured: the machine-wide data folder, and the install's
    /// folders when SolidWorks reports an install. A root that cannot be found contributes nothing.
    /// </summary>
    private static IEnumerable<string> ConventionalRoots(ISldWorks? swApp)
    {
        var roots = new List<string>();
        string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        // The ProgramData data folder is searched whole, to depth 3, not only a templates
        // subfolder.
        if (!string.IsNullOrWhiteSpace(programData))
            roots.Add(Path.Combine(programData, SolidWorksDataFolder));

        string? install = InstallRoot(swApp);
        if (install != null)
        {
            roots.Add(Path.Combine(install, InstallDataFolder, InstallTemplatesFolder));
            roots.Add(Path.Combine(install, InstallTutorialFolder));
        }

        return roots;
    }

    /// <summary>
    /// The first template file under <paramref name="folder"/>, found by a bounded recursive scan (see
    /// <see cref="MaxTemplateScanDepth"/>), or <see langword="null"/> when none is there. A folder that cannot be
    /// enumerated — missing, or denied — contributes nothing rather than failing resolution.
    /// </summary>
    /// <remarks>
    /// <see cref="EnumerationOptions.IgnoreInaccessible"/> is what makes recursion safe under folders that hold
    /// subfolders refusing enumeration.
    /// </remarks>
    private static string? FirstTemplateIn(string folder)
    {
        // A missing folder is skipped without throwing, so one bad configured path does not end
        // resolution.
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return null;

        try
        {
            // Part.prtdot at any depth beats every other template; ties break by case-insensitive
            // path, so the result does not depend on enumeration order.
            return Directory.EnumerateFiles(folder, TemplateSearchPattern, ScanOptions)
                .OrderBy(StemRank)
                .ThenBy(path => path, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// <c>Part.prtdot</c> first, then every other template, in path order. Enumeration order is not guaranteed and
    /// must not be what makes that choice.
    /// </summary>
    private static int StemRank(string path)
        => string.Equals(Path.GetFileNameWithoutExtension(path), PreferredTemplateStem, StringComparison.OrdinalIgnoreCase) ? 0 : 1;

    /// <summary>
    /// <paramref name="swApp"/>'s preference — <see langword="null"/> when there is no application or the read throws.
    /// </summary>
    private static string? ReadPreference(ISldWorks? swApp, int preference)
    {
        if (swApp == null) return null;
        // Any read error is treated as an unset preference.
        try { return swApp.GetUserPreferenceStringValue(preference); }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// The SolidWorks install folder: the reported executable path when it is a folder, otherwise the folder holding it.
    /// </summary>
    /// <remarks>
    /// A host that reports none, or a read that throws, yields <see langword="null"/> and the root simply joins no candidates.
    /// </remarks>
    private static string? InstallRoot(ISldWorks? swApp)
    {
        if (swApp == null) return null;

        string? executablePath;
        try { executablePath = swApp.GetExecutablePath(); }
        catch (Exception) { return null; }
        if (string.IsNullOrWhiteSpace(executablePath)) return null;

        // GetExecutablePath may return a folder or a file; both resolve to the install folder.
        return Directory.Exists(executablePath) ? executablePath : Path.GetDirectoryName(executablePath);
    }

    /// <summary>
    /// Recursive, bounded, and quiet about what it cannot reach.
    /// </summary>
    private static readonly EnumerationOptions ScanOptions = new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible = true,
        MaxRecursionDepth = MaxTemplateScanDepth
    };
}
