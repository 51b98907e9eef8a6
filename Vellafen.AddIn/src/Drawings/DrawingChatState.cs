/*
 * Holds one drawing chat's mutable state as settable properties: a session draft, a learning flag
 * pair, the active document, cached fact and summary text, instructions, a stored drawing and chat
 * references.
 */
using System.Collections.Generic;

namespace Vellafen.AddIn.Core.Drawings
{
    public sealed class DrawingChatState
    {
        public SessionDraftState? SessionDraft { get; set; }
        /// <summary>
        /// Nullable, so null can stand for "not known yet", apart from true and false.
        /// </summary>
        public bool? HasLearnedStandard { get; set; }
        public bool LearnRunInFlight { get; set; }
        public string? ActiveDocType { get; set; }
        public string? ActiveDocName { get; set; }

        public string? ModelFacts { get; set; }
        public string? DrawingFacts { get; set; }
        public string? StandardSummary { get; set; }
        /// <summary>
        /// The drawing instructions for this chat.
        /// </summary>
        public string? Instructions { get; set; }
        public string? StoredDrawing { get; set; }
        /// <summary>
        /// Starts as an empty array, so a new state has no references and is not null.
        /// </summary>
        public IReadOnlyList<string> ChatReferences { get; set; } = System.Array.Empty<string>();
    }
}
