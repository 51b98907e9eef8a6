namespace Vellafen.AddIn.Core.Drawings;

/// <summary>What putting the drawing back after a finish amounted to.</summary>
internal abstract record DrawingPutBack
{
    /// <summary>
    /// The private constructor keeps the cases to the four nested records, so a switch over them
    /// can cover every outcome.
    /// </summary>
    private DrawingPutBack()
    {
    }

    /// <summary>The drawing was reopened, with the load's <see cref="Notices"/>.</summary>
    public sealed record Reopened(IReadOnlyList<string> Notices) : DrawingPutBack;

    /// <summary>The drawing could not be reopened: <see cref="Failure"/>, with the load's <see cref="Notices"/>.</summary>
    public sealed record NotReopened(string Failure, IReadOnlyList<string> Notices) : DrawingPutBack;

    /// <summary>The drawing was not closed, for <see cref="Reason"/>.</summary>
    public sealed record NotClosed(string Reason) : DrawingPutBack;

    /// <summary>Nothing was put back, for <see cref="Reason"/>.</summary>
    public sealed record NotReplaced(string Reason) : DrawingPutBack;
}
