using Vellafen.Drawings.Execution.Toolbox;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Catches where the sheet stops reading the standard's scale within one placement (I-2).
/// </summary>
public sealed class SheetScaleWatch
{
    private readonly IDrawingDoc _drawing;
    private readonly double _expected;
    private string? _lastAgreeingStage;
    private string? _lostBetween;

    public SheetScaleWatch(IDrawingDoc drawing, double expected, string stage)
    {
        _drawing = drawing;
        _expected = expected;
        _lastAgreeingStage = stage;
    }

    /// <summary>
    /// The stages between which the sheet's scale left the standard's, or null while it
    /// has not (nor while nothing written on the sheet reaches the reader, test I-12).
    /// </summary>
    public string? LostBetween => _lostBetween;

    public void Sample(string stage)
    {
        // Once lost, the first pair of stages is kept; a standard scale of zero or less is never
        // watched.
        if (_lostBetween is not null || _expected <= 0)
        {
            return;
        }

        double? found = DrawingSheetSetup.ReadSheetScale(_drawing);
        // An unreadable sheet scale neither confirms nor loses agreement, so the last agreeing
        // stage stays as it was.
        if (found is not { } value)
        {
            return;
        }

        // This tolerance is coarser than the link policy's 1e-6, so 0.5 read as 0.5004 still
        // counts as agreeing.
        if (Math.Abs(value - _expected) <= 0.001)
        {
            _lastAgreeingStage = stage;
            return;
        }
        _lostBetween = $"it still read {ViewFitRepair.FormatScale(_expected)} after {_lastAgreeingStage} and {ViewFitRepair.FormatScale(value)} after {stage}";
    }
}
