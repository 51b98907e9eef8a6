using Vellafen.AddIn.Core.WebSearch;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// The result of an agent loop iteration: a plain answer, a macro the user
/// approves, a native-tool summary, or a blocked precondition.
/// </summary>
public abstract record AgentOutcome(
    IReadOnlyList<WebSearchResult> WebSearchSources)
{
    /// <summary>
    /// Persisted attachments recorded for this turn (set from
    /// <see cref="AttachmentStager"/> state by the agent loop). Null when
    /// nothing was staged.
    /// </summary>
    public List<PersistedAttachmentWire>? SavedAttachments { get; init; }

    /// <summary>
    /// Set by the loop when any tool call dispatched to anything that
    /// wasn't a read-only session tool.
    /// </summary>
    public bool ModelChangeAttempted { get; init; }

    /// <summary>
    /// Set by the agent loop when an iteration completed with zero model
    /// change and handed control back to the model instead of firing
    /// speculative changes.
    /// </summary>
    public bool RanWithoutTouchingTheModel { get; init; }

    /// <summary>
    /// Set by the agent loop when the model declined the deterministic
    /// route and handed back a proposal via ask_user instead.
    /// </summary>
    public bool ModelProposedHandoff { get; init; }

    /// <summary>
    /// True when the in-session multi-step plan has a step that the agent is
    /// blocked on (not yet verified-complete).
    /// </summary>
    public bool PlanHasBlockedStep { get; init; }

    /// <summary>
    /// True while a verified design needs another implementation pass before
    /// the concept is complete.
    /// </summary>
    public bool HasUnmetConceptCriteria { get; init; }

    /// <summary>
    /// True when a mutation batch reported success. The actual
    /// <see cref="VerificationReceipt"/> remains the settlement truth.
    /// </summary>
    public bool ModelChangeSucceeded { get; init; }

    /// <summary>
    /// The settlement verdict for this pass. Null means "not settled-rich":
    /// the run settles plainly.
    /// </summary>
    public VerificationReceipt? VerificationReceipt { get; init; }

    /// <summary>
    /// Host-owned typed receipt for the latest model-emitted feature design.
    /// Null means emit did not reach a classifiable terminal.
    /// </summary>
    public MutationReceipt? MutationReceipt { get; init; }

    /// <summary>
    /// Set when this pass is informational and the bridge verification loop
    /// can be skipped. Defaults to false.
    /// </summary>
    public bool SkipBridgeVerificationLoop { get; init; }

    /// <summary>
    /// Host corrections this pass appended to model continuity as
    /// ground-truth user lines. Message i pairs with Findings[i].
    /// </summary>
    public IReadOnlyList<string> HostCorrections { get; init; }
        = Array.Empty<string>();

    /// <summary>
    /// Per-correction outcome field, index-aligned with
    /// <see cref="HostCorrections"/> (see <see cref="HostFinding"/>).
    /// </summary>
    public IReadOnlyList<HostFinding> Findings { get; init; }
        = Array.Empty<HostFinding>();
}

/// <summary>
/// A plain text answer with no model change.
/// </summary>
public sealed record AnswerOutcome(
    string Text,
    IReadOnlyList<WebSearchResult> WebSearchSources)
    : AgentOutcome(WebSearchSources);

/// <summary>
/// Successful macro validated and ready for the bridge — the human
/// confirms by typing in chat.
/// <paramref name="Vba"/> is a proposed standalone one-feature SUB,
/// <paramref name="Target"/> its effective anchor contract (see
/// <see cref="AgentActionTarget"/>), <paramref name="FinalText"/> the
/// model's final prose.
/// </summary>
public sealed record MacroOutcome(
    string Vba,
    AgentActionTarget Target,
    string FinalText,
    IReadOnlyList<WebSearchResult> WebSearchSources)
    : AgentOutcome(WebSearchSources);

/// <summary>
/// Read-only or native-tool declaration. The loop renders the outcome as
/// the final chat message.
/// </summary>
public sealed record NativeToolOutcome(
    string Summary,
    IReadOnlyList<WebSearchResult> WebSearchSources)
    : AgentOutcome(WebSearchSources);

/// <summary>
/// The precondition enforcer blocked a targeted body operation: the loop
/// stopped and rendered <paramref name="Guidance"/> as the whole answer.
/// </summary>
public sealed record PreconditionOutcome(
    string Guidance,
    IReadOnlyList<WebSearchResult> WebSearchSources)
    : AgentOutcome(WebSearchSources);
