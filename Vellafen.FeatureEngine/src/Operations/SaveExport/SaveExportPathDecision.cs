using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.SaveExport;

/// <summary>
/// A path decision for a save or export write: a verdict, plus a message and a resolution hint
/// when the write is not allowed.
/// </summary>
public readonly record struct SaveExportPathDecision(
    SaveExportPathVerdict Verdict,
    string Message,
    string Resolution)
{
    /// <summary>
    /// A refused decision carries a non-empty message and resolution. Allow() leaves both empty.
    /// </summary>
    public bool IsAllowed => Verdict == SaveExportPathVerdict.Allowed;

    internal static SaveExportPathDecision Allow() => new(SaveExportPathVerdict.Allowed, string.Empty, string.Empty);

    internal static SaveExportPathDecision Refuse(
        SaveExportPathVerdict verdict,
        string message,
        string resolution) => new(verdict, message, resolution);
}
