using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.Bedrock;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.AddIn.Core.Usage;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Contracts;

namespace Vellafen.AddIn.Core.Drawings
{
    /// <summary>
    /// After a drawing is written, one refine run makes it follow the drawing instructions
    /// and reports, for each instruction, what became of it.
    /// </summary>
    internal static class DrawingInstructionsPass
    {
        /// <summary>The run's goal.</summary>
        internal const string Goal =
            "This drawing was just generated. Make it follow every drawing instruction, " +
            "the way the company's drafter would, as far as your tools reach. " +
            "Delete a note that only repeats an instruction; leave every other note alone. " +
            "When the sheet already follows them, finish without an edit. " +
            "When two pull against each other, follow the one that says more about this part " +
            "and say which. " +
            "In finish_refine give one short line for each instruction under Drawing instructions, " +
            "naming it: applied, does not apply to this drawing, or could not be done and why.";

        /// <summary>8 plus one round per hundred characters of instructions, within 8 to 24.</summary>
        private const int FewestRounds = 8;
        /// <summary>The most rounds a run is given.</summary>
        private const int MostRounds = 24;
        /// <summary>Characters of instructions that earn one more round.</summary>
        private const int InstructionCharactersPerRound = 100;
        /// <summary>How many read-only rounds in a row a run may spend.</summary>
        private const int ReadOnlyRoundsInARow = 6;

        /// <summary>
        /// The refine budget for a run over these instructions.
        /// </summary>
        internal static DrawingRefineAgent.RefineBudget BudgetFor(string instructions) =>
            new DrawingRefineAgent.RefineBudget(
                Math.Clamp(FewestRounds + instructions.Length / InstructionCharactersPerRound, FewestRounds, MostRounds),
                ReadOnlyRoundsInARow);

        /// <summary>
        /// Tools the instructions run may not use.
        /// </summary>
        internal static readonly IReadOnlySet<string> Withheld = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "set_dimension_tolerance", "set_dimension_text", "set_projection", "set_document_units",
            "attach_sheet_format", "add_drawing_sheet", "new_drawing",
        }.ToReadOnlySet();

        /// <summary>
        /// What the person is told when the run could not finish.
        /// </summary>
        private static readonly LocalizedText NotFollowed = new LocalizedText(
            "drawings.instructionsNotFollowed",
            "Your drawing instructions may not be fully applied: the check stopped before it finished. Review this drawing.");

        /// <summary>One refine run toward a goal, over the given instructions.</summary>
        internal delegate Task<DrawingRefineAgent.RefineOutcome> Refine(
            string goal, string instructions, System.Threading.CancellationToken ct);

        /// <summary>
        /// A refine run over the given sheet: a metered client, the withheld tools and a budget
        /// sized to the instructions, under the "refine" drawing hop.
        /// </summary>
        public static Refine Refining(
            IModelTurnClient chat, Vellafen.AddIn.Core.WebSearch.WebSearchClient webSearch, string requestedModelId, string permissionTier,
            DrawingInstructionsSheet sheet) =>
            async (goal, instructions, ct) =>
            {
                // Each call builds a fresh agent, so Withheld and the budget set here apply to
                // this run only; the budget grows with the length of the rendered block, not the
                // raw typed text.
                var agent = new DrawingRefineAgent(new MeteredTurnClient(chat), DrawingModelSelector.Resolve(requestedModelId), permissionTier,
                    webSearch) { Withheld = Withheld, Budget = BudgetFor(instructions) };
                using IDisposable hop = UsageRequestContext.EnterDrawingHop("refine");
                // The "refine" hop stays open until the await ends, so usage from the whole run is
                // counted under it.
                return await agent.RefineAsync(
                    sheet.Subsystem, sheet.DrawingPath, sheet.Plan, sheet.CreatedViews, "user_requested", goal, ct,
                    sheet.OnStep, sheet.OnLog, sheet.Model, sheet.Conversation, instructions, null, null).ConfigureAwait(false);
            };

        /// <summary>
        /// Runs the instructions over the sheet just written and returns what the person is told.
        /// Null when no instructions apply.
        /// </summary>
        public static async Task<LocalizedText> SaidAfterAsync(
            DrawingInstructions instructions,
            Refine refine,
            System.Threading.CancellationToken ct)
        {
            // With no instructions no run is made and the caller gets null, meaning nothing is
            // said to the person.
            if (!instructions.Apply)
            {
                return null;
            }

            try
            {
                // The rendered block is passed in, not the raw fields, so the run sees the
                // precedence and reading rules too. Example: a 1,650-character block gives 8 + 16
                // = 24 rounds, the most allowed.
                var outcome = await refine(Goal, instructions.Block, ct).ConfigureAwait(false);
                return Said(outcome);
            }
            catch (Exception ex) when (!DrawingTurnStop.Describes(ex))
            {
                // Any failure other than a turn stop is logged and becomes the not-followed note,
                // so a failed check never fails the drawing itself. Exceptions that
                // DrawingTurnStop.Describes accepts still propagate.
                Logger.Warn("[Bridge] the drawing instructions were not applied: " + ex.Message);
                return NotFollowed;
            }
        }

        /// <summary>
        /// The run's summary as a note the person can read, or the not-followed note when the run
        /// halted or gave no summary.
        /// </summary>
        private static LocalizedText Said(DrawingRefineAgent.RefineOutcome outcome)
        {
            // A summary counts only when the run did not halt; a halted run with a summary still
            // reports not-followed.
            if (outcome.Halt is null && Supplied.Text(outcome.AgentSummary) is string said)
            {
                // The summary goes in both the fallback text and the "reason" argument, so a
                // localized string can place it.
                return new LocalizedText(
                    "drawings.instructionsFollowed",
                    "Drawing instructions: " + said,
                    new Newtonsoft.Json.Linq.JObject { ["reason"] = said });
            }

            return NotFollowed;
        }
    }
}
