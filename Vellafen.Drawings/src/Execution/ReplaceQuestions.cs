namespace Vellafen.Drawings.Execution;

/// <summary>Replace questions asked per reference, and which of them await the user's answer.</summary>
/// <remarks>
/// A question asked during a turn awaits its answer once the next user turn begins.
/// An answer takes the reference off the awaiting list, once.
/// </remarks>
internal sealed class ReplaceQuestions
{
    /// <summary>
    /// Paths compare without regard to case, so an answer matches its question however its case is
    /// spelt.
    /// </summary>
    private readonly HashSet<string> _askedThisTurn = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _awaitingTheUser = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Records that the question was asked about this reference in the current turn.</summary>
    public void Ask(string path) => _askedThisTurn.Add(path);

    /// <summary>A Yes, or a No: takes the reference off the awaiting list, once.</summary>
    public bool Answered(string path) => _awaitingTheUser.Remove(path);

    /// <summary>A user message begins: the questions asked in the turn before now await their answer.</summary>
    public void UserTurnBegins()
    {
        // Questions still unanswered from the turn before are dropped here, not carried on.
        _awaitingTheUser.Clear();
        // Only questions from the turn just ended await an answer; one asked in this same turn
        // cannot be answered until the next user turn begins.
        _awaitingTheUser.UnionWith(_askedThisTurn);
        _askedThisTurn.Clear();
    }

    /// <summary>Drops every asked and awaiting question.</summary>
    public void Forget()
    {
        _askedThisTurn.Clear();
        _awaitingTheUser.Clear();
    }
}
