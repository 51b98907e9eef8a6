namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// How a feature whose tree item SolidWorks has marked is named, spelled once so the
/// readers that recognise it cannot drift apart.
/// </summary>
internal static class FeatureHealthSeverity
{
    internal const string Error = "swError";
    internal const string Warning = "swWarning";

    /// <summary>
    /// Any row not marked as a warning is reported as an error.
    /// </summary>
    internal static string Of(bool isWarning) => isWarning ? Warning : Error;

    /// <summary>True when a feature name means SolidWorks marked its tree item.</summary>
    internal static bool NamesAnUnhealthyFeature(string? rendered) =>
        rendered is not null
        && (rendered.StartsWith(Error, System.StringComparison.Ordinal)
            || rendered.StartsWith(Warning, System.StringComparison.Ordinal));
}
