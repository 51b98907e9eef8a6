namespace Vellafen.AddIn.Core.Drawings.Agent
{
    /// <summary>
    /// How a drawing agent round ended. NeedsChoice hands back to the user; Unanswered means the
    /// round finished without giving an answer.
    /// </summary>
    internal enum DrawingsAgentEnding
    {
        Answered,
        NeedsChoice,
        Cancelled,
        ModelFailed,
        Unanswered,
    }

    /// <summary>Whether a round may write to anything. Review's contract is read-only and is enforced
    /// by the tool surface; the language it reasons in shows up again at the control it critiques.</summary>
    internal enum DrawingsTurnAuthority
    {
        Writes,
        ReadsUntilApproved,
    }

    /// <summary>Where the round is, as the bridge reports it: the brief is being fetched, a drawing is running, or
    /// its result is being checked. Three values because the status names a real step each time, not a fraction of
    /// one. The background agent is meant to produce exactly these three; the existing pane's closure is the place
    /// that maps each one onto its bridge frame.</summary>
    internal enum DrawingsTurnStep
    {
        Reading,
        Running,
        Checking,
    }
}
