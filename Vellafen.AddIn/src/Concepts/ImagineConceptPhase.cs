using Vellafen.AddIn.Core.Api;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Core.WebSearch;
using Vellafen.AddIn.Utils;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Concepts
{
    public static class ImagineConceptPhase
    {
        // One outcome per side of the capability boundary. Where the mode owns mutation it proposes
        // the design itself; where it does not, switching modes is the only road to a model.
        public const string UnavailableWhereTheModeBuilds =
            "I couldn't generate design concepts right now. Tell me to proceed and I'll design and build the part directly, or try again in a moment.";

        public const string UnavailableWhereTheModeCannotBuild =
            "I couldn't generate design concepts right now. Send your brief again in a moment, or switch to Agent mode to design and build the part directly.";

        private const string RefineTheSet =
            "Tell me what to change — \"more like the second one\", \"in aluminium\", \"fewer parts\", or any constraint I missed (loads, envelope, interfaces) — and I'll refine this set.";

        public const string DismissedWhereTheModeBuilds =
            RefineTheSet + " Or ask me to build your own design directly.";

        public const string DismissedWhereTheModeCannotBuild =
            RefineTheSet + " To build your own design instead, switch to Agent mode.";

        /// <summary>
        /// Only the mode that cannot build names a mode to switch to; the building mode passes
        /// null.
        /// </summary>
        public static CodedRefusal GenerationFailedIn(TurnExecutionPolicy mode) => mode.CanMutate
            ? new CodedRefusal("concepts.generationFailed", UnavailableWhereTheModeBuilds, null)
            : new CodedRefusal(
                "concepts.generationFailedNoBuild",
                UnavailableWhereTheModeCannotBuild,
                TheModeThatBuilds);

        public static CodedRefusal DismissedIn(TurnExecutionPolicy mode) => mode.CanMutate
            ? new CodedRefusal("concepts.dismissed", DismissedWhereTheModeBuilds, null)
            : new CodedRefusal(
                "concepts.dismissedNoBuild",
                DismissedWhereTheModeCannotBuild,
                TheModeThatBuilds);

        /// <summary>
        /// Read at each call from the owner of model changes, so the refusal names whichever mode
        /// owns mutation.
        /// </summary>
        private static string TheModeThatBuilds => ModeOwnership.OwnerOf(RequestedWork.ModelChange);

        // Concepts open in the mode that proposes them, and in Agent mode when its policy offers
        // design concepts for a fresh, plain request.
        public static ConceptProposalOutcome Opening(
            string wireMode, AgentOpeningTurn turn, RequestReading reading,
            System.Func<AgentSession> beginTheTurn)
        {
            if (!OpensOnConcepts(wireMode, turn, reading))
            {
                return null;
            }

            // A null result tells the caller no concept set opens this turn. A null request
            // becomes an empty string; 4 is passed straight through to OnTheTask.
            return ConceptProposalOutcome.OnTheTask(
                beginTheTurn(), turn.UserRequest ?? string.Empty, 4, []);
        }

        /// <summary>
        /// Two routes: an imagine turn by its own policy, or an Agent turn whose policy offers
        /// concepts; either way ModeOwnership must read the request as one that opens concepts.
        /// </summary>
        private static bool OpensOnConcepts(string wireMode, AgentOpeningTurn turn, RequestReading reading) =>
            ImagineTurnPolicy.ShouldProposeConcepts(wireMode, turn.Payload, reading)
            || (AgentOpensOnConcepts(turn) && ModeOwnership.OpensConcepts(wireMode, reading));

        // No set is opened for uploads, for the pass that adopts an approved plan, when the host
        // withholds concepts, or for an empty request.
        private static bool AgentOpensOnConcepts(AgentOpeningTurn turn) =>
            turn.TurnPolicy.OffersDesignConcepts
            && !turn.HasUploads
            && !turn.IsApprovalPlanPass
            && !turn.ConceptsWithheldByTheHost
            && !string.IsNullOrWhiteSpace(turn.UserRequest);

        /// <summary>
        /// Any failure except cancellation becomes a mode-specific refusal, so the phase completes
        /// and the chat turn goes on.
        /// </summary>
        public static async System.Threading.Tasks.Task RunAsync(
            TurnExecutionPolicy mode,
            System.Func<System.Threading.Tasks.Task> proposeConcepts,
            System.Func<CodedRefusal, System.Threading.Tasks.Task> reportFailure)
        {
            try
            {
                // Cancellation is left to propagate, so a cancelled turn is not reported to the
                // user as a generation failure.
                await proposeConcepts().ConfigureAwait(false);
            }
            catch (System.Exception ex) when (ex is not System.OperationCanceledException)
            {
                // A failed set proposal must never take the chat turn with it.
                Logger.Error("Bridge: concept phase failed", ex);
                await reportFailure(GenerationFailedIn(mode)).ConfigureAwait(false);
            }
        }
    }
}
