namespace Vellafen.FeatureEngine.Audit;

/// <summary>
/// The vocabulary of where a dispatch spends its time, so an operator reading the audit
/// log sees the same words the wait path emits and a captured log lines up across the
/// two.
/// </summary>
/// <remarks>
/// Constants rather than an enumeration because JSON traffic, structured logging,
/// and the diagnose surface map straight from these literals.
/// </remarks>
public static class DispatchPhase
{
    /// <summary>
    /// Top-level phases of a dispatch. The names below them are the steps inside execution.
    /// </summary>
    public const string Checkpoints = "checkpoints";
    public const string Execute = "execute";

    /// <summary>
    /// These literals are matched as text in logs and JSON, so renaming one breaks correlation with
    /// logs already captured.
    /// </summary>
    public const string ErrorBaseline = "errorBaseline";
    public const string GeometryBaseline = "geometryBaseline";
    public const string ExecuteCore = "executeCore";
    public const string RebuildAndErrors = "rebuildAndErrors";
    public const string GeometryOutcome = "geometryOutcome";
    public const string ConsumedSketches = "consumedSketches";
    public const string Receipt = "receipt";
    public const string Audit = "audit";

    // The sketch operators' own phase names, distinct from the part feature
    // dispatch's so a log line names which pipeline was spending its time.
    public const string OpenSketch = "openSketch";
    /// <summary>
    /// Sketch pipeline phases; the values must stay distinct from the part-dispatch names above.
    /// </summary>
    public const string Draw = "draw";
    public const string FullyDefine = "fullyDefine";
    public const string CloseSketch = "closeSketch";
    public const string ContourReadback = "contourReadback";
    public const string SketchFrame = "sketchFrame";
}
