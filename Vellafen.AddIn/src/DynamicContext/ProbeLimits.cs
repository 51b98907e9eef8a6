using System.Globalization;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Named limits shared by the probe file readers, so each number has one
/// authoritative place instead of being repeated as a literal at its call sites.
/// </summary>
internal static class ProbeLimits
{
    /// <summary>One page of a feature listing.</summary>
    public const int FeatureListPageSize = 200;

    /// <summary>Default and maximum answer rows for rank_faces.</summary>
    public const int RankedFacesDefault = 24;
    /// <summary>
    /// Callers clamp requested face rows to this ceiling.
    /// </summary>
    public const int RankedFacesMax = 500;

    /// <summary>One page of get_component_features.</summary>
    public const int ComponentFeaturesPageSize = 100;

    /// <summary>Default and maximum rows for get_bill_of_materials.</summary>
    public const int BomDefaultMaxRows = 200;
    public const int BomMaxRows = 1000;

    /// <summary>Hard ceiling on a run_features_bulk request list.</summary>
    public const int FeaturesBulkMaxRequests = 25;

    /// <summary>
    /// The web search timeout follows the shared research budget, so the two cannot disagree.
    /// </summary>
    public static readonly TimeSpan WebSearchTimeout = Vellafen.Shared.WebResearchBudget.ProbeCeiling;

    /// <summary>Result-count clamp and default for web_search.</summary>
    public const int WebSearchMinResults = 1;
    public const int WebSearchDefaultResults = 5;
    public const int WebSearchMaxResults = 10;

    /// <summary>Cap on the length of the answer text web_search returns.</summary>
    public const int WebSearchAnswerMaxChars = 16000;

    /// <summary>Total rows across all of find_tools' sections combined.</summary>
    public const int FindToolsMaxTotal = 24;

    /// <summary>Position tolerance, in millimetres, for an approximate entity match.</summary>
    public const double ApproximateMatchToleranceMm = 5.0;

    /// <summary>Position tolerance, in millimetres, for resolving a specific sketch point.</summary>
    public const double SketchPointMatchToleranceMm = 0.5;

    /// <summary>Formatted once, because these sit in user-facing strings.</summary>
    public static readonly string ApproximateMatchToleranceMmText =
        ApproximateMatchToleranceMm.ToString(CultureInfo.InvariantCulture);

    public static readonly string SketchPointMatchToleranceMmText =
        SketchPointMatchToleranceMm.ToString(CultureInfo.InvariantCulture);
}
