using Vellafen.AddIn.Core.Concepts;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext
{
    /// <summary>
    /// Which mode may receive work, and which mode a message hands over to.
    /// </summary>
    public static class ModeOwnership
    {
        /// <summary>
        /// The mode that serves a request of this kind.
        /// </summary>
        public static string OwnerOf(RequestedWork work) => work switch
        {
            RequestedWork.ModelChange => "agent",
            RequestedWork.Drawing => "drawings",
            RequestedWork.ConceptImages => "imagine",
            _ => "ask",
        };

        /// <summary>
        /// Does the selected mode carry this work?
        ///
        /// A model change is carried by <c>agent</c>, by <c>imagine</c> when it opens
        /// concepts, and by <c>drawings</c> when a drawing is in hand. A drawing is
        /// carried only by <c>drawings</c>; concept images by <c>imagine</c> or
        /// <c>agent</c>. A request with no recognised work is carried by any mode.
        /// </summary>
        public static bool Serves(string selectedMode, RequestReading reading, bool drawingInHand)
        {
            switch (reading.Work)
            {
                case RequestedWork.ModelChange:
                    // In imagine, a model change counts only when the reading opens concepts. In
                    // drawings, it counts only while a drawing is in hand. Otherwise the request
                    // hands over to agent.
                    return selectedMode == "agent"
                        || (selectedMode == "imagine" && OpensConcepts(selectedMode, reading))
                        || (selectedMode == "drawings" && drawingInHand);

                case RequestedWork.Drawing:
                    // There is no fallback for drawing work. Every other mode hands over to
                    // drawings.
                    return selectedMode == "drawings";

                case RequestedWork.ConceptImages:
                    return selectedMode == "imagine"
                        || selectedMode == "agent";

                default:
                    // No recognised work means any mode may keep the request, so no handover
                    // follows.
                    return true;
            }
        }

        /// <summary>
        /// The mode that carries this request's work, or null when no mode is being
        /// addressed.
        ///
        /// Null for a request the reading never settled, for one without recognised
        /// work, for an unknown selected mode, and for a request the selected mode
        /// already carries.
        /// </summary>
        public static string HandoffFor(string selectedMode, RequestReading reading, bool drawingInHand)
        {
            // A null reading fails the pattern too, so this also guards the reading itself. A
            // reading that is not yet settled, or has no recognised work, never triggers a
            // handover.
            if (reading is not { Settled: true } || reading.Work is not { } work)
                return null;

            // An unknown mode yields no handover rather than a guess. Serves is given the parsed
            // name, so its string comparisons see the recognised form.
            if (!VellafenModes.TryParse(selectedMode, out var selected)
                || Serves(selected, reading, drawingInHand))
                return null;

            // Only reached when the selected mode cannot do the work. The target is always the
            // single owner of that work, even where several modes could carry it.
            return OwnerOf(work);
        }

        /// <summary>
        /// Whether a model-sourced request opens concepts in the selected mode
        /// (<c>imagine</c> or <c>agent</c>).
        /// </summary>
        public static bool OpensConcepts(string selectedMode, RequestReading reading)
        {
            // Only readings whose source is the model qualify. Continuation, and representation or
            // sketch intents without work, open concepts in imagine only. In agent they stay plain
            // requests.
            return VellafenModes.TryParse(selectedMode, out var selected)
                   && (selected == "imagine" || selected == "agent")
                   && reading is { Source: RequestReadingSource.Model }
                   && (reading.Work == RequestedWork.ConceptImages
                       || reading.Intent == RequestIntentKind.OpenBrief
                       || (selected == "imagine"
                           && reading.Intent == RequestIntentKind.Continuation)
                       || (selected == "imagine"
                           && reading.Work is null
                           && reading.Intent is (RequestIntentKind.RepresentationSelectionRequest
                               or RequestIntentKind.SketchOnly)));
        }
    }
}
