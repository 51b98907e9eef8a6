using System.Collections.Generic;

namespace Vellafen.AddIn.Core.Bridge;

// Outcome of one agent turn, broadcast back to the SPA: the documents it touched and
// whether the changes were committed.
internal sealed record AgentOutcomePayload(
    IReadOnlyList<AgentOutcomeDocumentPayload> Documents,
    bool Committed,
    int? ResumeFromStepId = null
);

// One plan step the SPA renders on the agent phase line.
internal sealed record AgentPlanStepPayload(
    int Id,
    string Text,
    string Status,
    string? Note = null
);

// Whole plan, sent each time the plan is published or revised.
internal sealed record AgentPlanPayload(
    int Revision,
    IReadOnlyList<AgentPlanStepPayload> Steps,
    string Mode
);

// Banner-level state the SPA renders near the response (phase, reason, retry attempt and
// retry time). One payload per agent-phase transition.
internal sealed record AgentPhasePayload(
    int Round,
    string Phase,
    long Since,
    string? Reason = null,
    int? Attempt = null,
    long? RetryAt = null
);

// The running input-token footprint for the active conversation against the context
// window size.
internal sealed record AgentContextUsagePayload(
    int UsedTokens,
    int WindowTokens,
    int Sequence
);

// Pulse the SPA renders when the agent loop compacts the conversation context.
internal sealed record AgentContextCompactedPayload(int Sequence);
