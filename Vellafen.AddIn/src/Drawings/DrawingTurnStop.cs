using Vellafen.FeatureEngine.Context;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>Judges whether an exception means the drawing turn should stop.</summary>
public static class DrawingTurnStop
{
    /// <summary>
    /// Cancellation and any SolidWorks stop, including an unanswered call, end the turn; other
    /// exceptions are left to the caller.
    /// </summary>
    public static bool Describes(Exception exception)
    {
        return exception is OperationCanceledException or SolidWorksStopException;
    }
}
