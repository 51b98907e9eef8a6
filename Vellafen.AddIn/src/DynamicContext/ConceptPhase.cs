using Vellafen.AddIn.Core.Chat;

namespace Vellafen.AddIn.Core.DynamicContext
{
    /// <summary>Whether the concept proposal is live: offered and not suppressed.</summary>
    public static class ConceptPhase
    {
        /// <summary>
        /// A null port does not match the pattern, so it reads as not live.
        /// </summary>
        public static bool ProposalIsLive(IConceptProposalPort port) =>
            port is { ConceptProposalOffered: true, SuppressConceptProposal: false };
    }
}
