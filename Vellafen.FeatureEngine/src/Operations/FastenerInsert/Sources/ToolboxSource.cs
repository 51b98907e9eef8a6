using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.FastenerInsert.Sources;

/// <summary>
/// Provision route that searches the machine's <b>SOLIDWORKS Toolbox library</b> for a bolt whose nominal diameter
/// matches the hole.
///
/// <b>Why we search rather than hard-coding a path.</b> Toolbox lives in a per-machine location that the
/// SOLIDWORKS install or the server configuration decides — <c>C:\SOLIDWORKS Data\browser</c> is the stock
/// default, but a studio that relocated its Toolbox share would have nothing on it if we trusted the literal.
/// Discovery sources, in priority: an explicit env var (operator override), the SolidWorks
/// API's Toolbox folder user preference, a second env var, and the conventional <c>SOLIDWORKS Data</c>
/// folders as a last resort.
///
/// <b>Scope.</b> Searches every subfolder under the discovered root, but stops after
/// <see cref="MaxToolboxFilesScanned"/> screw files so a misconfigured path cannot turn the request into an
/// unbounded scan.
/// </summary>
public sealed class ToolboxSource : IFastenerSource
{
    /// <summary>
    /// Numeric value of the Toolbox folder user preference passed to
    /// <c>GetUserPreferenceStringValue</c>.
    /// </summary>
    private const int SwHoleWizardToolBoxFolder = 52;

    /// <summary>At most this many screw files are collected under the Toolbox root.</summary>
    private const int MaxToolboxFilesScanned = 2000;

    /// <summary>The glob is anchored on the extension so we don't pick up <c>.sldasm</c> siblings.</summary>
    private const string PartSearchPattern = "*.sldprt";

    /// <summary>
    /// Identifies this route in provisions and outcomes so callers can tell a Toolbox part from
    /// other sources.
    /// </summary>
    public FastenerSourceKind Kind => FastenerSourceKind.Toolbox;
    /// <summary>
    /// Ordering value among fastener sources; how it is compared is decided by the caller, not
    /// here.
    /// </summary>
    public int Priority => 1;

    public FastenerSourceOutcome TryProvide(FastenerSourceContext context)
    {
        // A null directory means no candidate existed, so the source declines and lets the caller
        // move on.
        string? toolboxDir = ResolveToolboxDir(context);
        if (toolboxDir == null) return FastenerSourceOutcome.Declined("no Toolbox library folder was found (set VELLAFEN_TOOLBOX_DIR or install Toolbox)");

        // Only files whose names parse to a nominal size survive, so an empty list also covers a
        // folder full of unrelated parts.
        var files = CompanyPartSource.SizedFiles(EnumerateScrewFiles(toolboxDir));
        if (files.Count == 0) return FastenerSourceOutcome.Declined($"the Toolbox folder '{toolboxDir}' holds no recognisable screw parts");

        // Distinct nominals stop duplicate sizes across subfolders from skewing the nearest-size
        // choice.
        double? match = StandardScrewSizes.NearestAvailableNominal(context.HoleDiameterMm, files.Select(t => t.NominalMm).Distinct().ToList());
        if (match == null) return FastenerSourceOutcome.Declined($"none of the {files.Count} Toolbox screws in '{toolboxDir}' fits a Ø{context.HoleDiameterMm:F1} mm hole");

        // Several files may share the matched nominal; which one is returned is up to
        // FileWithNominal.
        string filePath = CompanyPartSource.FileWithNominal(files, match.Value);
        // The catalog entry is looked up from the matched nominal, not the hole diameter, so label
        // and part size agree.
        ScrewSize screw = CompanyPartSource.ClosestCatalog(match.Value);
        // The shank is recommended from the hole depth and the matched nominal.
        double shank = StandardScrewSizes.RecommendShankLengthMm(context.HoleDepthMm, match.Value);
        return FastenerSourceOutcome.Supplied(new FastenerProvision(Kind, filePath, screw, shank,
            $"Toolbox part '{Path.GetFileName(filePath)}' ({screw.Label}) for Ø{context.HoleDiameterMm:F1} mm hole."));
    }

    /// <summary>
    /// First existing Toolbox folder among the candidates from <see cref="CandidateDirs"/>, in order. The user preference is a
    /// separate machine setting that may lawfully differ from the install folder, and we honour it before guessing the
    /// literal <c>C:\SOLIDWORKS Data\browser</c>.
    /// </summary>
    private static string? ResolveToolboxDir(FastenerSourceContext context)
    {
        // Order matters: the operator override wins over the SOLIDWORKS preference, which wins
        // over the literal defaults.
        foreach (string candidate in CandidateDirs(context))
        {
            // Blank values from unset env vars or an empty preference are skipped before touching
            // the file system.
            if (!string.IsNullOrWhiteSpace(candidate) && Directory.Exists(candidate)) return candidate;
        }
        return null;
    }

    private static IEnumerable<string?> CandidateDirs(FastenerSourceContext context)
    {
        // Yielded lazily, so the SOLIDWORKS preference is only read when the first env var gives
        // no usable folder.
        yield return Environment.GetEnvironmentVariable("VELLAFEN_TOOLBOX_DIR");
        yield return ReadToolboxPreference(context.SwApp);
        yield return Environment.GetEnvironmentVariable("SOLIDWORKS_TOOLBOX");
        // The browser subfolder is tried before its parent so the narrower library root is
        // searched when both exist.
        yield return @"C:\SOLIDWORKS Data\browser";
        yield return @"C:\SOLIDWORKS Data";
    }

    /// <summary>
    /// The SOLIDWORKS-process Toolbox directory preference (<see cref="SwHoleWizardToolBoxFolder"/>). Null when there is no
    /// application or the API call fails — the env vars and the conventional defaults still cover the machine.
    /// </summary>
    private static string? ReadToolboxPreference(ISldWorks? swApp)
    {
        // Without a running application the preference step is skipped and later candidates still
        // apply.
        if (swApp == null) return null;
        try { return swApp.GetUserPreferenceStringValue(SwHoleWizardToolBoxFolder); }
        catch { return null; /* preference path is best-effort: never fail the screw resolution over a missing pref. */ }
    }

    /// <summary>Every <c>*.sldprt</c> anywhere under the Toolbox root whose filename reads like a screw, capped at <see cref="MaxToolboxFilesScanned"/>.</summary>
    private static List<string> EnumerateScrewFiles(string directory)
    {
        // Access errors in any subfolder abort the whole enumeration and yield an empty list,
        // which the caller reports as no screw parts.
        try
        {
            // Filtering happens before Take, so the cap counts screw-like files, not every part
            // file visited.
            return Directory.EnumerateFiles(directory, PartSearchPattern, SearchOption.AllDirectories)
                            .Where(LooksLikeScrew)
                            .Take(MaxToolboxFilesScanned)
                            .ToList();
        }
        catch { return new List<string>(); }
    }

    /// <summary>
    /// A filename is screw-shaped if it carries a "screw"/"bolt"/"shcs"/"cap"/"hex"/"socket" keyword AND parses to a
    /// recognisable nominal size.
    /// </summary>
    private static bool LooksLikeScrew(string path)
    {
        // Lower-casing makes the keyword test case-insensitive; a null name becomes empty and
        // fails every keyword.
        string name = Path.GetFileNameWithoutExtension(path)?.ToLowerInvariant() ?? "";
        // "cap" and "hex" also match non-screw names, so the nominal-size parse below is the
        // second gate.
        bool hasKeyword = name.Contains("screw") || name.Contains("shcs") || name.Contains("cap") || name.Contains("bolt") || name.Contains("hex") || name.Contains("socket");
        // The full filename with extension is handed to the parser, not the lower-cased stem.
        return hasKeyword && StandardScrewSizes.TryParseNominalFromFileName(Path.GetFileName(path)).HasValue;
    }
}
