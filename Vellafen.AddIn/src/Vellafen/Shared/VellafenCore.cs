namespace Vellafen.Shared;

/// <summary>
/// The five documented languages (model prompt paths). Settings, sign-in, and the model prompt use the same
/// User settings code; unknown tags fall back to English for prompts.
/// </summary>
public static class VellafenLanguages
{
    /// <summary>
    /// Codes compare after trimming and lowercasing, so " FR " counts as shipped and comes back
    /// from ShippedOrEnglish as "fr". Region-tagged codes such as "fr-FR", null and blank all
    /// resolve to English.
    /// </summary>
    public const string English = "en";
    public const string French = "fr";
    public const string German = "de";
    public const string Chinese = "zh";
    public const string Japanese = "ja";

    /// <summary>The five shipped settings/App languages; anything else is not a shipped setting choice.</summary>
    public static readonly IReadOnlyList<string> All =
        new[] { English, French, German, Chinese, Japanese };

    /// <summary>True when <paramref name="language"/> is exactly one of the shipped settings/App codes.</summary>
    public static bool IsShipped(string? language) =>
        !string.IsNullOrWhiteSpace(language) && All.Contains(language.Trim().ToLowerInvariant(), StringComparer.Ordinal);

    /// <summary>Returns a shipped language unchanged, or <see cref="English"/> for an unknown tag — one rule everywhere.</summary>
    public static string ShippedOrEnglish(string? language) =>
        IsShipped(language) ? language!.Trim().ToLowerInvariant() : English;
}

/// <summary>
/// The client-held budget for one conversation turn.
/// Pinned values: 130s user-visible ceiling measured from click, minus
/// an 8s locate-compute-apply handshake. The control-plane side (Worker
/// record request + /v1/home breadcrumb) is deployed; the in-extension
/// streams consume the caps live alongside the userland gates.
/// </summary>
public static class ConceptTurnBudget
{
    /// <summary>User-visible ceiling from click (matches the plan).</summary>
    public static readonly TimeSpan ClientCeiling = TimeSpan.FromSeconds(130);

    /// <summary>Locate-compute-apply handshake carved out of the ceiling.</summary>
    public static readonly TimeSpan Handshake = TimeSpan.FromSeconds(8);

    /// <summary>Client-held deadline for one turn = ceiling minus handshake (122s).</summary>
    public static readonly TimeSpan TurnDeadline = ClientCeiling - Handshake;

    /// <summary>SSE heartbeat cadence pinned by the plan: every 5s.</summary>
    public static readonly TimeSpan Heartbeat = TimeSpan.FromSeconds(5);

    /// <summary>Named renders: 2 attempts at a 90s per-render cap.</summary>
    public const int RenderAttempts = 2;
    /// <summary>
    /// RenderCapAt never returns more than this. With a 122s turn deadline and a 5s reserve, the
    /// cap stays at the full 90s for renders starting up to 27s into the turn.
    /// </summary>
    public static readonly TimeSpan RenderCeiling = TimeSpan.FromSeconds(90);

    /// <summary>Stream attempts per turn.</summary>
    public const int StreamAttempts = 3;

    /// <summary>Most renders running at once.</summary>
    public const int MaxConcurrentRenders = 4;

    /// <summary>Apply reserve kept free when sizing every render's cap: a late siege can still settle + apply.</summary>
    public static readonly TimeSpan RenderReserve = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The per-render cap for a render starting at <paramref name="elapsedInTurn"/>: never past the turn deadline minus
    /// the apply reserve, never above the flat ceiling, never negative. A render at t=115; apply must run until ~120;
    /// the heartbeats nobody saw at 125 and 130 raced 130: the 130s ceiling killed the request after a GREEN apply
    /// and the diagnosis read as a timeout. Later starts get the truthful remainder — many turns are answered by
    /// repair rendering, repair takes real wall-clock, and the ceiling was elapsed by then.
    /// </summary>
    public static TimeSpan RenderCapAt(TimeSpan elapsedInTurn)
    {
        // Worked numbers: a start at 0s gives 122 - 0 - 5 = 117s, clamped to 90s. A start at 40s
        // gives 77s, and a start at 117s or later gives zero.
        var remaining = TurnDeadline - elapsedInTurn - RenderReserve;
        // Zero is returned instead of a negative span, so callers must treat zero as no time left
        // to render.
        if (remaining <= TimeSpan.Zero) return TimeSpan.Zero;
        return remaining < RenderCeiling ? remaining : RenderCeiling;
    }

    /// <summary>
    /// The streaming receipt cap: declared model p95 + 50% headroom.
    /// A model that outruns its own declared p95 is cut at the receipt cap, not
    /// the full deadline — the 55s v0.10.22 placement silence came from a 90s cap.
    /// </summary>
    public const double StreamDeadlineHeadroom = 1.5;

    /// <summary>
    /// Example: a declared p95 of 40s gives a 60s stream deadline. The result scales only with the
    /// input and is not clamped to TurnDeadline.
    /// </summary>
    public static TimeSpan StreamDeadline(TimeSpan declaredP95) => declaredP95 * StreamDeadlineHeadroom;
}

/// <summary>
/// Serve-time response-silence telemetry facts, pinned server-side
/// (deploy/controlplane/src/serve-time.ts RESPONSE_SILENCE*_MS — keep in sync).
/// The extension's pinned 4-local defaults are within them; Drawings 5-per-user,
/// vault, zero-retained lanes carry their own diagnostic widening.
/// </summary>
public static class ResponseSilence
{
    /// <summary>Advisory response-silence ceiling (Cloudflare proxy commonly has a
    /// 100s read cap; 240s is the Resend ceiling — only that class earns it).</summary>
    public static readonly TimeSpan IngressCeiling = TimeSpan.FromSeconds(240);

    /// <summary>Keepalive cadence ON the advisory path (every phase frame plus
    /// real SSE heartbeats; phase frames refresh the silence window and carry the lane).</summary>
    public static readonly TimeSpan Keepalive = TimeSpan.FromSeconds(15);

    /// <summary>Extension-observed first-event ceiling.</summary>
    public static readonly TimeSpan ClientFirstEventCeiling = TimeSpan.FromSeconds(420);
}

/// <summary>Part genealogy the model declares; the gates read the non-default classes.</summary>
public static class ConceptStructures
{
    /// <summary>
    /// Values are lowercase snake_case wire strings, and Normalize maps any casing of them to these
    /// exact constants.
    /// </summary>
    public const string SingleBody = "single_body";
    /// <summary>
    /// IsMultiPart compares ordinally, so only the exact lowercase spelling counts as multi-part.
    /// Raw input needs Normalize first.
    /// </summary>
    public const string MultiBody = "multi_body";
    public const string Assembly = "assembly";
    public static readonly IReadOnlyList<string> All = new[] { SingleBody, MultiBody, Assembly };

    /// <summary>Whether a declared structure is a genealogy (more than one part
    /// lineage) — the gates and resolvers fail closed on any non-default class.</summary>
    public static bool IsMultiPart(string? structure) =>
        string.Equals(structure, MultiBody, StringComparison.Ordinal)
        || string.Equals(structure, Assembly, StringComparison.Ordinal);

    /// <summary>A legacy or unknown declaration normalizes to single_body (default unchanged).</summary>
    public static string Normalize(string? structure)
    {
        // Case-insensitive match that returns the canonical spelling, so "Multi_Body" becomes
        // "multi_body". Null, empty and unknown values fall through to single_body.
        foreach (var candidate in All)
        {
            if (string.Equals(structure, candidate, StringComparison.OrdinalIgnoreCase))
                return candidate;
        }

        return SingleBody;
    }
}

/// <summary>Render-board recipe families; structure correctness stays orthogonal to these.</summary>
public static class ConceptForms
{
    /// <summary>Extrudes, revolves, sweeps, lofts, pipes, shells, mirrors.</summary>
    public const string Prismatic = "prismatic";

    /// <summary>Fillet / boundary-surface recipes on top of prismatic stock.</summary>
    public const string Sculpted = "sculpted";
    /// <summary>
    /// IsSculpted is case-sensitive while Normalize is not, so "Sculpted" only counts as sculpted
    /// once normalized. Null and unknown values normalize to prismatic.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new[] { Prismatic, Sculpted };

    /// <summary>Whether a declared form is the sculpted board.</summary>
    public static bool IsSculpted(string? form) => string.Equals(form, Sculpted, StringComparison.Ordinal);

    /// <summary>Any declared form other than sculpted normalizes to prismatic.</summary>
    public static string Normalize(string? form) =>
        string.Equals(form, Sculpted, StringComparison.OrdinalIgnoreCase) ? Sculpted : Prismatic;
}

/// <summary>
/// User-visible concept-request bounds: the single source the panel's concept
/// textarea and the control-plane request validation both read. Optional digest/
/// envelope blocks and the image cap stay server-owned.
/// </summary>
public static class ConceptRequestLimits
{
    /// <summary>
    /// DefaultConcepts equals MaxConcepts, so an unset count asks for the most concepts allowed.
    /// </summary>
    public const int MinConcepts = 2;
    public const int MaxConcepts = 4;
    public const int DefaultConcepts = 4;

    /// <summary>Concept brief: the shared brief cap so stream and Decide reads stay intact.</summary>
    public const int BriefMaxChars = 6000;

    /// <summary>
    /// Attached document digest (SOLIDWORKS Bridge profile boundedDocumentContext):
    /// rides beside the brief on the stream (profile.currentDocument on
    /// Decide), INSIDE the 6000-char budget. Trimmed MRU lane digests only;
    /// the panel recomputes on every request so a changed model or confirmed
    /// lane replaces the value verbatim. Wire key: currentDocument.
    /// </summary>
    public const int DocumentDigestMaxChars = 6000;

    /// <summary>Settings-layer overlays (Company + Industry + Personal). Not concept Custom fields; carried as
    /// bounded blocks beside the brief on BOTH surfaces (stream profile.company/industry/personalPreferences,
    /// Decide Custom). Only enabled-category synthesized text is sent — the checkbox is the enforcement.</summary>
    public const int CompanyRulesMaxChars = 4000;

    /// <summary>The user's material/library facts for the turn (project .csc `materials.md`, else a bounded
    /// SOLIDWORKS library/context digest): chosen folder library/database paths, AI layer profile-relative file
    /// paths, and SolidWorks static read-only paths/ranges. Advisor truth only — never authorization and never
    /// authoring permission. Rides
    /// INSIDE the 6000-char brief budget beside the other context blocks; checkbox enforced (empty when off).
    /// Profile key: profile.materialLibrary.</summary>
    public const int MaterialLibraryMaxChars = 4000;

    /// <summary>User-editable capability hints (overridable trimmed lines): trimmed to this cap, at most
    /// <see cref="MaxCapabilityLines"/> lines, pushed on every create/edit. Profile key: profile.capabilities.</summary>
    public const int CapabilityLineMaxChars = 400;
    /// <summary>
    /// With both caps applied, capability hints can reach 160 × 400 = 64,000 characters.
    /// </summary>
    public const int MaxCapabilityLines = 160;

    /// <summary>
    /// Concept REFERENCE imagery. A reference is INFORMATION, never authority: it rides the stream request as
    /// a user-content message part (so it stays lower-priority than the pinned system instructions and typed
    /// user text) and the slot-conditioned concept-name lane. At most one reference per plan slot and at most
    /// this many whole, so one part has exactly one projection and every viewer maps to exactly one slot.
    /// The attach path downscales landscape/portrait references at least to this long edge before base64
    /// (orientation preserved); hand-crafted bridge files bypassing terminal render-input settlement still
    /// carry the prefix-audit cap below.
    /// Profile keys: profile.projection.{slot}.term.
    /// </summary>
    public const int MaxReferenceImages = 2;
    public const int ReferenceImageLongEdgePx = 1024;

    /// <summary>Defensive ceiling above the attach check's real cap so a hand-crafted bridge file bigger than
    /// the attach path allows still sends with the prefix-audit marker instead of silently doubling the request.</summary>
    public const int ReferenceImageMaxBase64Chars = 1_400_000;

    /// <summary>Seed-explore iteration ("a user may attach a preferred
    /// concept as a seed"): up to <see cref="MaxRefineSeeds"/> prior concepts per
    /// turn, each rendered into the request as bounded structured context
    /// — profile.seedConcepts on the stream; Custom "Image N name --- spec" blocks
    /// on /v1/decide. A seed is INFORMATION, never authority — the exact
    /// concepts-seed contract: never its decision, safety, render,
    /// app-open, or asset authority; repairs re-resolve live evidence; receipts name
    /// only applied model ids.</summary>
    public const int MaxRefineSeeds = 4;
    /// <summary>
    /// The cap applies per seed, so four seeds at 1200 characters each come to 4800 characters of
    /// seed context.
    /// </summary>
    public const int RefineSeedMaxChars = 1200;

    /// <summary>The user's instruction accompanying a seed re-explore
    /// (profile.modeVsBehavior.refineInstruction). Directional changes use the
    /// same structured context.</summary>
    public const int RefineInstructionMaxChars = 1000;

    /// <summary>Envelope carried between explorations for directional change
    /// (profile.envelope {axis,kind,primitive,sizeIn[3],unit,axisSign,noChange,
    /// planningOnlyFinalQuote}). Recorded targets never override current measured
    /// features; numeric intent or a capability failure falls to recovery.
    /// Wire key: profile.envelope.</summary>
    public const int EnvelopeAxes = 3;

    /// <summary>
    /// Trim and cap a field the same way the panel does:
    /// a value past the cap is cut, never rejected.
    /// </summary>
    public static string Clamp(string? text, int maxChars)
    {
        // Null becomes empty, and trimming happens before the cap, so surrounding whitespace never
        // uses up the budget. A 6010-character brief keeps its first 6000 characters.
        var value = (text ?? "").Trim();
        // Values at or under the cap come back trimmed but otherwise unchanged.
        return value.Length <= maxChars ? value : value[..maxChars];
    }
}

/// <summary>
/// The closed <c>/v1/usage</c> and live-bootstrap response vocabulary (control
/// plane, authority). Pooled budget plus explicitly-owned retained
/// credits: de-retention swaps the billed prompt capability (stable model id,
/// distinct cache keys) and credits settle pooled tokens first.
/// </summary>
public static class UsageWire
{
    /// <summary>
    /// These are wire key names for the usage body, so renaming one changes which key is read.
    /// </summary>
    public const string Plan = "plan";
    public const string Used = "used";
    public const string Limit = "limit";
    public const string Remaining = "remaining";

    /// <summary>Compatibility alias for Pro 2-device credits.</summary>
    public const string BaseLimit = "baseLimit";

    /// <summary>Purchased credits still unused. Legacy entitlement_devices is the Pro 2-device count.</summary>
    public const string ExtraTokens = "extraTokens";
    public const string Unlimited = "unlimited";
    public const string OverLimit = "overLimit";

    /// <summary>
    /// UTC month reset instant (00:00 UTC next month); nullable. Wire-only diagnostic: the UI reports
    /// exhausted account-level quotas as monthly recharge, never minute retry timing.
    /// </summary>
    public const string ResetAt = "resetAt";
    public const string ZeroRetention = "zeroRetention";

    /// <summary>True: this row is the shared team budget, not a per-user quota.</summary>
    public const string Pooled = "pooled";
    /// <summary>
    /// DashboardUrl through Capability, and UnlockedBy, are left out of AccountFields below.
    /// </summary>
    public const string DashboardUrl = "dashboardUrl";
    public const string ModelId = "modelId";
    public const string Mode = "mode";
    public const string Message = "message";
    public const string Capability = "capability";

    /// <summary>How a real exhausted/free-tier account first obtained task authority.</summary>
    public const string UnlockedBy = "unlockedBy";
    public const string CreditsPurchased = "creditsPurchased";
    public const string CreditsUsed = "creditsUsed";
    public const string CreditsRemaining = "creditsRemaining";

    /// <summary>Closed set of /v1/usage body fields; anything outside it is ignored, not displayed.</summary>
    public static readonly IReadOnlyList<string> AccountFields =
    [
        Plan, Used, Limit, Remaining, BaseLimit, ExtraTokens, Unlimited, OverLimit, ResetAt, ZeroRetention, Pooled,
        CreditsPurchased, CreditsUsed, CreditsRemaining
    ];
}

/// <summary>
/// Hop vocabulary for drawing usage events: opaque to the control plane (never interpret
/// receipts) and never part of /v1/cache/inspect's geometry-classification input.
/// The SDK constants are from the lane 2 contract.
/// </summary>
public static class DrawingHops
{
    /// <summary>
    /// Normalize lowercases its input before comparing against these, so these spellings must stay
    /// lowercase.
    /// </summary>
    public const string Route = "route";
    public const string Plan = "plan";
    public const string Refine = "refine";
    public const string Critic = "critic";
    public const string Learn = "learn";
    public const string Agent = "agent";

    /// <summary>Lane-2 closed vocabulary: a hop outside it cannot pass runtime-schema admission.</summary>
    public static readonly string[] All = { Route, Plan, Refine, Critic, Learn, Agent };

    /// <summary>The user hop travels verbatim when it is in the closed vocabulary; anything else is omitted.</summary>
    public static string? Normalize(string? hop)
    {
        // Null or blank hops return null, so the hop is omitted instead of sent empty.
        if (string.IsNullOrWhiteSpace(hop)) return null;
        // " Critic " matches "critic". Any value outside All also returns null.
        var trimmed = hop.Trim().ToLowerInvariant();
        foreach (var candidate in All)
        {
            if (candidate == trimmed) return candidate;
        }
        return null;
    }
}

/// <summary>
/// Ask / Agent / Drawings is the whole task-mode taxonomy. A prior v10 "Build"
/// value and the Command path were a shipped extension-internal intermediate (never
/// the canonical v10 mode taxonomy); the migration is ONE-WAY with NO compatibility
/// read: no parser accepts
/// the legacy spelling, no compatibility alias maps it to a replacement, and the
/// scoped preferences reader RESETS an unknown stored value rather than coercing.
/// Safe default: every mode is read-only unless a task mode explicitly authorizes
/// one action (least privilege).
/// </summary>
public static class VellafenModes
{
    /// <summary>
    /// The closed set has four modes, Imagine included. Only Agent and Drawings authorize mutation.
    /// </summary>
    public const string Ask = "ask";
    public const string Agent = "agent";
    public const string Drawings = "drawings";
    public const string Imagine = "imagine";

    /// <summary>
    /// The least-privilege starting mode: nothing is authorized until a task
    /// mode explicitly grants an action.
    /// </summary>
    public const string LeastPrivilege = Ask;

    /// <summary>
    /// Resolves a raw mode string to its canonical v10 id, or false for anything
    /// outside the closed set. A prior v10-intermediate spelling is rejected
    /// outright — no alias, no compatibility mapping.
    /// </summary>
    public static bool TryParse(string? raw, out string mode)
    {
        // Input is trimmed and lowercased before matching, so " Agent " parses. Null becomes an
        // empty string and fails.
        var value = (raw ?? "").Trim().ToLowerInvariant();
        if (value == Ask || value == Agent || value == Drawings || value == Imagine)
        {
            mode = value;
            return true;
        }
        // On failure the out value is an empty string, not any mode.
        mode = "";
        return false;
    }

    /// <summary>
    /// IsAgentEngine and AuthorizesMutation accept the same two modes. IsReadOnly is their
    /// complement, so null or an unparsed string reads as read-only and also authorizes nothing.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new[] { Ask, Agent, Drawings, Imagine };

    /// <summary>
    /// True when the mode uses agent-style grounding and the targeted agent tool
    /// loop: agent and drawings share that engine, differing only by whether a
    /// drawing is the active document and the prompt's drawing emphasis.
    /// </summary>
    public static bool IsAgentEngine(string? mode) =>
        TryParse(mode, out var m) && (m == Agent || m == Drawings);

    /// <summary>True when a task mode in the closed set would let the user send a permitted action.</summary>
    public static bool AuthorizesMutation(string? mode) =>
        TryParse(mode, out var m) && (m == Agent || m == Drawings);

    /// <summary>
    /// True when the mode may never apply model-authored feature data, so every
    /// answer is advisory only (Ask / Imagine). The
    /// complement of <see cref="AuthorizesMutation"/> for modes that resolved; an
    /// unresolved mode is not read-only but also authorizes nothing (fails closed).
    /// </summary>
    public static bool IsReadOnly(string? mode) => !AuthorizesMutation(mode);
}

/// <summary>
/// Permission tier: the single user-facing action setting. Independent of task
/// mode — it decides which approved, reviewed actions run: "Ask every change"
/// approves every action, "Ask before structural changes" (default) asks only
/// before Structural actions, "Never ask" applies every eligible action without
/// asking. It never turns Ask mode into a mutator, never relaxes the
/// deterministic post-change gates or settlement (the control plane forces
/// changedFeatures false whenever verdict != GREEN), and never reaches the
/// control-plane cache key. Unknown stored or launch values normalize to
/// asking every change; malformed calls fail closed.
/// </summary>
public static class VellafenPermissionTiers
{
    /// <summary>
    /// The wire strings differ from the constant names; "large", for example, is the
    /// structural-only tier. Parse trims and lowercases, and anything else, "always" included,
    /// becomes ask-every-change.
    /// </summary>
    public const string AskEveryChange = "always";
    public const string AskBeforeStructuralChange = "large";
    public const string NeverAsk = "yolo";

    /// <summary>
    /// True for a non-empty carried value — no "valid value" allowlist.
    /// Stale, skewed, or forged building-side values do not break hosts that
    /// omit permission semantics; <see cref="Parse"/> normalizes unknown tier
    /// strings to asking every change.
    /// </summary>
    public static bool IsCarried(string? raw) => !string.IsNullOrWhiteSpace(raw);

    /// <summary>Normalizes a carried tier value; anything other than the structural-only or never-ask
    /// strings becomes ask-every-change.</summary>
    public static VellafenPermissionTier Parse(string? raw) => (raw ?? "").Trim().ToLowerInvariant() switch
    {
        AskBeforeStructuralChange => VellafenPermissionTier.AskBeforeStructuralChange,
        NeverAsk => VellafenPermissionTier.NeverAsk,
        _ => VellafenPermissionTier.AskEveryChange
    };

    /// <summary>
    /// Whether an action of the given plan scope must wait for the menu's
    /// pending-change approval: every change under ask-every-change, structural changes
    /// only under structural-only, nothing under never-ask.
    /// </summary>
    public static bool RequiresApproval(VellafenPermissionTier tier, VellafenChangeScope scope) => tier switch
    {
        VellafenPermissionTier.AskBeforeStructuralChange => scope == VellafenChangeScope.Structural,
        VellafenPermissionTier.NeverAsk => false,
        _ => true
    };

    /// <summary>
    /// Raw-wire form (logs, UI state without SameRound enums):
    /// Parse(raw) RequiresApproval(scope).
    /// </summary>
    public static bool RequiresApproval(string? raw, VellafenChangeScope scope) =>
        IsCarried(raw) && RequiresApproval(Parse(raw), scope);

    /// <summary>
    /// Approval examples: "large" with a Structural scope needs approval, "large" with another
    /// scope does not, and "yolo" never does. The string overload returns false for null or blank
    /// because IsCarried short-circuits, while any other non-blank unknown string asks for every
    /// change.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new[]
    {
        AskEveryChange, AskBeforeStructuralChange, NeverAsk
    };
}

/// <summary>
/// The active SOLIDWORKS document's class. Canonical spellings match the Analyze
/// activeDocument string and the guided-action recon; comparisons are
/// case-insensitive so a lowercased bridge value still resolves.
/// </summary>
public static class VellafenDocTypes
{
    /// <summary>
    /// Canonical spellings are PascalCase and every check here uses OrdinalIgnoreCase, so "drawing"
    /// matches Drawing.
    /// </summary>
    public const string Part = "Part";
    public const string Assembly = "Assembly";
    public const string Drawing = "Drawing";
    public const string None = "None";
    public const string Unknown = "Unknown";

    /// <summary>Case-insensitive canonical comparison (bridge strings may be lowercased).</summary>
    public static bool Is(string? docType, string canonical) =>
        string.Equals(docType, canonical, StringComparison.OrdinalIgnoreCase);

    /// <summary>True for a Part or Assembly document (case-insensitive).</summary>
    public static bool IsModelDocument(string? docType) =>
        Is(docType, Part) || Is(docType, Assembly);

    /// <summary>True for a document the SOLIDWORKS Bridge can ground and route actions against.</summary>
    public static bool IsRoutable(string? docType) =>
        IsModelDocument(docType) || Is(docType, Drawing);

    /// <summary>
    /// None and Unknown are listed, but they are neither model documents nor routable.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new[] { Part, Assembly, Drawing, None, Unknown };
}
