using Vellafen.FeatureEngine.Base;

namespace Vellafen.Drawings.Reference;

/// <summary>
/// The process-level switch for re-reading a company's standard against the record, read from
/// an environment variable.
/// </summary>
public static class RecordReadingsPolicy
{
    public const string EnvVarName = "VELLAFEN_DRAWINGS_RECORD_READINGS";

    /// <summary>
    /// Whether the switch is on when the variable is not set.
    /// </summary>
    public const bool OnByDefault = true;

    /// <summary>
    /// An unset variable leaves the re-read on.
    /// </summary>
    public static bool IsEnabled() => FeatureEngineEnvKeys.IsEnabled(EnvVarName, OnByDefault);
}
