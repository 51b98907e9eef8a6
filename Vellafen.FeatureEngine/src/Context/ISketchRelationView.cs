namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// The part-or-assembly view the consumed-reference probe builds its findings from.
/// </summary>
public interface ISketchRelationView
{
    /// <summary>
    /// Relations whose references were lost, separate from dangling ones, so the probe can report
    /// each kind.
    /// </summary>
    IReadOnlyList<SketchRelationRecord> Broken { get; }
    IReadOnlyList<SketchRelationRecord> Dangling { get; }
    /// <summary>
    /// Raw SolidWorks status and error codes, left uninterpreted here.
    /// </summary>
    int ConstrainedStatus { get; }
    int ErrorCode { get; }
    bool ErrorIsWarning { get; }
}
