using Vellafen.Drawings.Agent;

namespace Vellafen.AddIn.Core.Drawings.Agent;

/// <summary>
/// What one tool call did inside the edit, for the drawing's operation journal: answered (and
/// whether the call changed the drawing), or a choice put to the user. The budget is carried
/// with the outcome.
/// </summary>
internal abstract record DrawingsToolTurn(DrawingsAgentBudget Budget)
{
    /// <summary>The kind this outcome has in the drawing's operation journal.</summary>
    public abstract string Outcome { get; }

    /// <summary>
    /// ChangedDrawing defaults to false, so an answer is recorded as changing the drawing only when
    /// the caller says so.
    /// </summary>
    public sealed record Answered(
        DrawingsAgentBudget Budget, DrawingsToolAnswer Answer, bool ChangedDrawing = false)
        : DrawingsToolTurn(Budget)
    {
        /// <summary>
        /// For example, an error answer of 42 characters that changed the drawing reads "refused
        /// after changing the drawing (42 chars)".
        /// </summary>
        public override string Outcome =>
            $"{(Answer.IsError ? "refused" : "answered")}{(ChangedDrawing ? " after changing the drawing" : "")} " +
            $"({Answer.Text.Length} chars)";
    }

    /// <summary>The call put a question to the user with its choices.</summary>
    public sealed record Asked(DrawingsAgentBudget Budget, DrawingsTurnChoice Choice)
        : DrawingsToolTurn(Budget)
    {
        /// <summary>
        /// Only the choice's type name is journalled, not its contents.
        /// </summary>
        public override string Outcome => "needs the user to choose (" + Choice.GetType().Name + ")";
    }
}
