using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.Drawings.Agent;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Agent;
using Vellafen.Drawings.Contracts.Program;
using Vellafen.Drawings.Execution.Toolbox;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Drawings.Agent
{
    /// <summary>
    /// What the drawing agent is shown, read from the drawing agent's preamble template: its tools,
    /// the op vocabulary by name and signature, and the turn.
    /// </summary>
    internal static class DrawingsAgentPrompt
    {
        private const string SystemSection = "system";
        private const string CreateSection = "create";
        private const string ReviewSection = "review";
        private const string OpsSection = "ops";
        private const string TurnSection = "turn";
        private const string DocumentsSection = "documents";
        private const string WritesSection = "writes";
        private const string ReadsUntilApprovedSection = "reads until approved";
        private const string FinalSection = "final";
        private const string CutOffSection = "cut off";
        private const string CutShortSection = "cut short";
        private const string BlockSeparator = "\n\n";
        private const string Nothing = "none";
        private const int RequestChars = 24000;
        private const int ContextChars = 8000;

        /// <summary>
        /// Placeholder values shared by every section, so tool names in the prose always match the
        /// names DrawingsAgentTools advertises.
        /// </summary>
        private static readonly (string Key, object Value)[] Names =
        {
            ("query", "cad_query"),
            ("ops", "cad_ops"),
            ("run", "cad_run"),
            ("undo", "cad_undo"),
            ("create", "drawing.create"),
            ("review", "drawing.review"),
            ("findings", "findings"),
            ("sourceKinds", ModelFacingList.Of(OpSourceKinds.All)),
            ("gdtSources", ModelFacingList.Of(OpSourceKinds.Gdt)),
            ("editGroups", 2),
            ("createGroups", 3),
        };

        private static PromptTemplate Template => AgentPromptLibrary.DrawingsAgentPreamble;

        public static string System(DrawingsAgentOffer offer)
        {
            return string.Join(BlockSeparator, Blocks(offer));
        }

        private static IEnumerable<string> Blocks(DrawingsAgentOffer offer)
        {
            var index = OpIndexRenderer.Render(offer.Ops);
            // The guardrail always comes first, ahead of any template section.
            yield return AgentPromptLibrary.ConfidentialityGuardrail.Text;
            yield return Template.Section(
                SystemSection,
                Names.Append(
                    ("untrusted", PromptSanitizer.UntrustedDataContract)).ToArray());
            // The create and review sections are only shown when the offer includes those tools,
            // so the prompt never describes a tool the agent cannot call.
            if (offer.Offers("drawing.create"))
            {
                yield return Template.Section(CreateSection, Names);
            }

            if (offer.Offers("drawing.review"))
            {
                yield return Template.Section(ReviewSection, Names);
            }

            yield return Template.Section(
                OpsSection,
                ("index", index.Index),
                ("signatures", index.HotSignatures));
        }

        /// <summary>
        /// The turn as one user message: the active document, what the turn's authority means, the open
        /// drawing's summary and handles, the conversation, the caller's instructions and the request.
        /// </summary>
        public static string Opening(DrawingsAgentTurn turn)
        {
            return Template.Section(
                TurnSection,
                ("document", turn.ActiveDocType ?? "None"),
                ("authority", Template.Section(AuthoritySection(turn.Authority), Names)),
                (DocumentsSection, Documents(turn)),
                ("conversation", string.IsNullOrWhiteSpace(turn.Conversation) ? Nothing : turn.Conversation!),
                (
                    "instructions",
                    string.IsNullOrWhiteSpace(turn.Instructions) ? string.Empty : BlockSeparator + turn.Instructions!),
                (
                    "request",
                    PromptSanitizer.SanitizeUserRequest(turn.Request, RequestChars)));
        }

        /// <summary>The prompt section that says what the turn's authority allows.</summary>
        private static string AuthoritySection(DrawingsTurnAuthority authority)
        {
            return authority switch
            {
                DrawingsTurnAuthority.Writes => WritesSection,
                DrawingsTurnAuthority.ReadsUntilApproved => ReadsUntilApprovedSection,
                _ => throw new ArgumentOutOfRangeException(
                    nameof(authority), authority, "a turn authority with no prompt section"),
            };
        }

        public static string Final()
        {
            return Template.Section(FinalSection);
        }

        /// <summary>
        /// The forced-final turn's prose when the cap fell on a round that asked for tools, naming
        /// the tools that were asked for.
        /// </summary>
        public static string CutOff(IEnumerable<string> tools)
        {
            return Template.Section(CutOffSection, ("tools", ModelFacingList.Of(tools)));
        }

        /// <summary>The turn needed tool rounds and the cap last fell on a stop or a question.</summary>
        public static string CutShort()
        {
            return Template.Section(CutShortSection);
        }

        private static string Documents(DrawingsAgentTurn turn)
        {
            var body = Template.Section(
                DocumentsSection,
                ("name", turn.ActiveDocName ?? Nothing),
                ("drawing", turn.DrawingSummary ?? Nothing),
                ("handles", turn.DrawingHandles ?? Nothing));
            // The document name, summary and handles are all treated as retrieved context and
            // capped together at 8000 characters, not each one separately.
            return PromptSanitizer.SanitizeRetrievedContext(
                body,
                ContextChars);
        }
    }
}
