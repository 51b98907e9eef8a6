using Vellafen.Drawings.Agent;

namespace Vellafen.AddIn.Core.Drawings.Agent
{
    /// <summary>One turn handed to the drawing agent.</summary>
    internal sealed record DrawingsAgentTurn(
        string ModelId,
        string Request,
        DrawingsTurnAuthority Authority)
    {
        /// <summary>Whether the turn's authority lets it write.</summary>
        public bool MayWrite => Authority == DrawingsTurnAuthority.Writes;

        /// <summary>The recent chat turns, or null.</summary>
        public string? Conversation { get; init; }

        /// <summary>The active document's doc type, or null.</summary>
        public string? ActiveDocType { get; init; }

        /// <summary>The active document's title, or null.</summary>
        public string? ActiveDocName { get; init; }

        /// <summary>A summary of the open drawing, or null when no drawing is active.</summary>
        public string? DrawingSummary { get; init; }

        /// <summary>
        /// The open drawing's named parts: its views and the dimensions and notes the op statements
        /// address by handle or view name. Null when the open drawing has not been parsed.
        /// </summary>
        public string? DrawingHandles { get; init; }

        /// <summary>The caller's own instructions for this turn, or null.</summary>
        public string? Instructions { get; init; }
    }
}
