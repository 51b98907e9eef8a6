namespace Vellafen.AddIn.Core.Bridge;

/// A safe tool activity, keyed by callId and including its round/index.
internal sealed record AgentToolPayload(
    string CallId,
    int Round,
    int Index,
    string Tool,
    string Activity,
    string Kind,
    string State,
    bool? Bookkeeping = null,
    AgentToolSubjectPayload? Subject = null,
    AgentToolDocumentPayload? Document = null,
    int? PlanStepId = null,
    long? StartedAt = null,
    long? EndedAt = null,
    AgentToolFailurePayload? Failure = null,
    AgentToolOutcomePayload? Outcome = null);

/// A rendered step's user-facing reply text chunk.
internal sealed record AgentTokenPayload(int Step, int Sequence, string Delta);

/// A model reasoning part title.
internal sealed record AgentReasoningPayload(int Round, int Part, string Title);

/// A model reasoning text chunk.
internal sealed record AgentThinkingPayload(int Round, int Sequence, string Delta);

/// A document outcome: its title, whether it was saved, and its path if known.
internal sealed record AgentOutcomeDocumentPayload(string Title, bool Saved, string? Path = null);
