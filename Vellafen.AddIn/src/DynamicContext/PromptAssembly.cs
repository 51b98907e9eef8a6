using System.Text;
using Vellafen.AddIn.Core;
using Vellafen.AddIn.Core.Bedrock;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Composes the SolidWorks agent's system prompt from the declared <see cref="Sections"/>:
/// phase and mode preambles, the fixed conventions, the tool guidance and the per-run blocks,
/// each landing in the carriage slot its declaration names.
/// </summary>
public static class PromptAssembly
{
    /// <summary>
    /// Renders every section in declared order and splits the text by slot: cached sections
    /// go to the first part, all others to the second. The size of each section is recorded
    /// alongside.
    /// </summary>
    public static SystemPromptParts For(PromptAssemblyRequest request)
    {
        var cached = new StringBuilder();
        var volatilePart = new StringBuilder();
        var sizes = new System.Collections.Generic.List<PromptSectionSize>(Sections.Count);
        // Trace renders each section exactly once, so the text appended here and the length
        // recorded for it always come from the same render.
        foreach (var (section, text) in Trace(request))
        {
            (section.Slot == PromptSlot.Cached ? cached : volatilePart).Append(text);
            // Sizes are counted in UTF-16 chars of the rendered text, and empty sections still get
            // an entry, so the list always has one item per declared section, in order.
            sizes.Add(new PromptSectionSize(section.Name, text.Length));
        }
        // Cached text comes first because it must stay byte-identical across runs; anything that
        // varies by document belongs in the second part.
        return new SystemPromptParts(cached.ToString(), volatilePart.ToString(), sizes);
    }

    /// <summary>
    /// The document-guidance entries one request yields and the heading they render under.
    /// Empty when the composition is suppressed; assembly documents additionally carry the
    /// assembly editing guide.
    /// </summary>
    internal static DocumentGuidance DocumentGuidanceFor(PromptAssemblyRequest request)
    {
        if (request is null) throw new System.ArgumentNullException(nameof(request));

        var composition = new PromptComposition(request);
        // A suppressed composition yields no document guidance at all, not even the assembly
        // guide, matching the document-scoped sections that render empty when suppressed.
        if (composition.Suppressed) return DocumentGuidance.None;

        var census = composition.Census.Item2;
        var guidance = new DocumentGuidance(SectionBreak + census.Heading, census.Entries);
        // Only assembly documents get the extra editing-guide entry; every other doc type returns
        // the census guidance unchanged.
        if (!ServesAssemblyEditing(request.DocType)) return guidance;

        return guidance.With(new DocumentGuidanceEntry(
            AssemblyEditingGuideKey, AssemblyEditingGuideFor(request.DocType), ""));
    }

    /// <summary>
    /// Renders each declared section against one composition of the request, in declared order.
    /// </summary>
    internal static System.Collections.Generic.IReadOnlyList<(PromptSection Section, string Text)> Trace(PromptAssemblyRequest request)
    {
        if (request is null) throw new System.ArgumentNullException(nameof(request));

        // One composition is shared by every section, so all sections see the same census and
        // suppression decision for this request.
        var composition = new PromptComposition(request);
        var rendered = new System.Collections.Generic.List<(PromptSection Section, string Text)>(Sections.Count);
        foreach (var section in Sections)
        {
            // Order matters: sections are concatenated in the order of Sections, and several rely
            // on the previous one ending with a section break.
            rendered.Add((section, section.Render(composition)));
        }
        return rendered;
    }

    /// <summary>
    /// Renders the whole prompt for the given phase, mode and document.
    /// </summary>
    public static string Render(
        AgentPhase phase,
        bool readOnlyMode,
        int apiTargetYear,
        string? sessionMode = null,
        System.Collections.Generic.IReadOnlyCollection<string>? routedToolNames = null,
        ModelCapabilities? capabilities = null,
        string? docType = null) =>
        For(new PromptAssemblyRequest
        {
            Phase = phase,
            ReadOnly = readOnlyMode,
            Mode = sessionMode,
            DocType = docType,
            Capabilities = capabilities,
            ApiTargetYear = apiTargetYear,
            RoutedToolNames = routedToolNames,
            SuppressBuildGuidance = SuppressesBuildGuidance(TurnExecutionPolicy.Resolve(sessionMode, readOnlyMode)),
        }).Whole;

    /// <summary>
    /// Build guidance is suppressed whenever the turn is effectively read-only.
    /// </summary>
    public static bool SuppressesBuildGuidance(TurnExecutionPolicy turnPolicy) => turnPolicy.IsEffectivelyReadOnly;

    /// <summary>
    /// Points at the same library text as the confidentiality-guardrail section.
    /// </summary>
    internal static string ConfidentialityGuardrail => AgentPromptLibrary.ConfidentialityGuardrail.Text;

    /// <summary>
    /// Whether this document serves the assembly-editing guide.
    /// </summary>
    internal static bool ServesAssemblyEditing(string docType) =>
        VellafenDocTypes.Is(docType, "Assembly");

    /// <summary>
    /// True when this turn's mode preamble is non-empty.
    /// </summary>
    internal static bool BringsItsOwnModePreamble(string sessionMode, TurnPurpose purpose = TurnPurpose.TheUsersRequest) =>
        ModePreamble(sessionMode, purpose).Length > 0;

    /// <summary>
    /// The mode's own preamble: the approval-plan pass preamble for that pass, the Imagine
    /// preamble in Imagine mode, otherwise empty.
    /// </summary>
    internal static string ModePreamble(string sessionMode, TurnPurpose purpose = TurnPurpose.TheUsersRequest)
    {
        // The approval-plan pass takes precedence over the session mode, so an Imagine session
        // still gets the plan-pass preamble on that pass.
        if (purpose == TurnPurpose.TheApprovalPlanPass)
        {
            return AgentPromptLibrary.ApprovalPlanPassPreamble.Render(ActivePlanState.StepRangeFact) + SectionBreak;
        }

        // Any other mode, or a null mode, gets no preamble, which BringsItsOwnModePreamble reads
        // as an empty string.
        return TurnExecutionPolicy.IsMode(sessionMode, "imagine")
            ? AgentPromptLibrary.ImagineModePreamble.Text + SectionBreak
            : string.Empty;
    }

    /// <summary>
    /// The verification phase's preamble.
    /// </summary>
    internal static string VerificationPhasePreamble() => AgentPromptLibrary.VerificationPreamble.Text + SectionBreak;

    /// <summary>
    /// The company-rules block: the library's header followed by the trimmed rules, or empty
    /// when there are no rules.
    /// </summary>
    internal static string CompanyRulesBlock(string companyRules) =>
        string.IsNullOrWhiteSpace(companyRules)
            ? string.Empty
            : SectionBreak + AgentPromptLibrary.CompanyRules.Text + SectionBreak + companyRules.Trim() + "\n";

    /// <summary>
    /// The chat surface protocol with the section that does not apply to this turn removed.
    /// </summary>
    internal static string ChatSurfaceProtocolFor(bool canChangeTheModel) => PromptSections.Without(
        AgentPromptLibrary.ChatSurfaceProtocol.Text,
        canChangeTheModel ? ReadOnlyTurnChatSection : MutatingTurnChatSection,
        ChatSectionHeadingMarker);

    /// <summary>
    /// The heading of the chat surface section for turns that can change the model.
    /// </summary>
    internal const string MutatingTurnChatSection = "## This turn CAN change the model";

    /// <summary>
    /// The heading of the chat surface section for turns that cannot change the model.
    /// </summary>
    internal const string ReadOnlyTurnChatSection = "## This turn CANNOT change the model";

    /// <summary>
    /// The marker that starts any section heading.
    /// </summary>
    private const string ChatSectionHeadingMarker = "## ";

    /// <summary>
    /// Sections end or begin with this blank-line separator so concatenated blocks stay visually
    /// apart.
    /// </summary>
    private const string SectionBreak = "\n\n";

    private const string AssemblyEditingGuideKey = "the assembly component editing guide";

    /// <summary>
    /// The native tool routing guide with its batch-failure rule filled in.
    /// </summary>
    internal static string RoutingGuide() => AgentPromptLibrary.NativeToolRoutingGuide.Render(
        ("batchFailureRule", "a failed or refused mutation skips each later call that names what it produced, and each later call on its document that names no existing entity of its own by id, by name, or by a selection made after it in this batch (selectors, saves, properties)"));

    /// <summary>
    /// The routing guide's paragraphs that every lane needs, used when the composition is suppressed.
    /// </summary>
    internal static string ReadOnlyRoutingGuideSlice() =>
        PromptSections.Paragraphs(RoutingGuide(), RoutingGuideSectionsEveryLaneNeeds);

    /// <summary>
    /// The assembly editing guide, led by a section break, for documents that serve it.
    /// </summary>
    private static string AssemblyEditingGuideFor(string docType) =>
        ServesAssemblyEditing(docType) ? SectionBreak + AgentPromptLibrary.AssemblyEditingGuide.Text : string.Empty;

    /// <summary>
    /// A read-only request uses a separate banner without the year note; otherwise the baseline
    /// note is added only for target year 2020 and is empty for every other year.
    /// </summary>
    private static string ApiDocBanner(PromptAssemblyRequest request) => (request.ReadOnly
            ? AgentPromptLibrary.ApiDocTargetReadOnly.Render(("year", request.ApiTargetYear))
            : AgentPromptLibrary.ApiDocTarget.Render(
                ("year", request.ApiTargetYear),
                ("yearNote", request.ApiTargetYear == 2020
                    ? AgentPromptLibrary.ApiDocTargetBaseline.Render(("year", request.ApiTargetYear)) + "\n"
                    : string.Empty))) +
        SectionBreak;

    /// <summary>
    /// The routing guide's paragraphs kept in every lane.
    /// </summary>
    internal static readonly string[] RoutingGuideSectionsEveryLaneNeeds =
    [
        "BATCH INDEPENDENT CALLS IN ONE ROUND:",
        "WEB SEARCH:",
    ];

    /// <summary>
    /// The prompt's sections in render order, each with its carriage slot.
    /// </summary>
    internal static readonly System.Collections.Generic.IReadOnlyList<PromptSection> Sections = new PromptSection[]
    {
        new("phase-preamble", PromptSlot.Cached, c =>
            c.Request.Phase == AgentPhase.Verification ? VerificationPhasePreamble() : string.Empty),
        new("mode-preamble", PromptSlot.Cached, c =>
            ModePreamble(c.Request.Mode, c.Request.Purpose)),
        new("confidentiality-guardrail", PromptSlot.Cached, _ =>
            AgentPromptLibrary.ConfidentialityGuardrail.Text + SectionBreak),
        new("request-sufficiency", PromptSlot.Cached, _ =>
            AgentPromptLibrary.RequestSufficiency.Text + SectionBreak),
        new("assess-first-directive", PromptSlot.Cached, c =>
            AssessThenEscalate.AppliesTo(c.Request.Phase, c.Request.ReadOnly)
                ? AgentPromptLibrary.AssessFirstDirective.Text + SectionBreak
                : string.Empty),
        new("summary-rules", PromptSlot.Cached, c =>
            AgentPromptLibrary.SummaryRulesFor(c.Suppressed) + SectionBreak),
        new("chat-surface-protocol", PromptSlot.Cached, c =>
            ChatSurfaceProtocolFor(!c.Request.ReadOnly) + SectionBreak),
        new("read-only-prefix", PromptSlot.Cached, c =>
            c.Request.ReadOnly && !BringsItsOwnModePreamble(c.Request.Mode, c.Request.Purpose)
                ? AgentPromptLibrary.AskModePrefix.Text + SectionBreak
                : string.Empty),
        new("native-tools", PromptSlot.Cached, c =>
            c.Suppressed
                ? NativeToolPromptComposer.ComposeCapabilitySummary(!c.Request.ReadOnly, c.Request.Capabilities)
                : c.Census.Item1),
        new("api-doc-target", PromptSlot.Cached, c =>
            ApiDocBanner(c.Request)),
        new("engineering-defaults", PromptSlot.Cached, c =>
            c.Suppressed ? string.Empty : AgentPromptLibrary.EngineeringDefaults.Text + SectionBreak),
        new("shape-strategy", PromptSlot.Cached, c =>
            c.Suppressed ? string.Empty : AgentPromptLibrary.ShapeStrategy.Text + SectionBreak),
        new("live-situation", PromptSlot.Cached, c =>
            AgentPromptLibrary.LiveSituation.Render(("modelMapPath", SolidWorksProbeTools.SituationModelMapPath))
            + (c.Suppressed ? string.Empty : SectionBreak + AgentPromptLibrary.LiveSituationBuild.Text)
            + SectionBreak),
        new("session-memory", PromptSlot.Cached, c =>
            AgentPromptLibrary.SessionMemory.Text
            + (c.Request.ReadOnly ? string.Empty : "\n" + AgentPromptLibrary.SessionMemoryEdit.Text)
            + (c.Suppressed ? string.Empty : "\n" + AgentPromptLibrary.SessionMemoryBuild.Text)
            + SectionBreak),
        new("tool-routing-guide", PromptSlot.Cached, c =>
            c.Suppressed ? ReadOnlyRoutingGuideSlice() : RoutingGuide()),
        new("material-library", PromptSlot.Cached, c =>
            c.Request.Run is null ? string.Empty : MaterialLibraryPromptSection.For(c.Request.RoutedToolNames)),
        new("company-rules", PromptSlot.Cached, c =>
            c.Request.Run is { } run ? CompanyRulesBlock(run.CompanyRules) : string.Empty),
        new("prompt-budget", PromptSlot.Cached, c =>
            c.Request.Run is null ? string.Empty : SectionBreak + AgentRunBudget.PromptBudgetGuidance(!c.Request.ReadOnly)),
        new("document-scoped-tools", PromptSlot.DocumentScoped, c =>
            c.Suppressed ? string.Empty : SectionBreak + c.Census.Item2.Render()),
        new("assembly-editing-guide", PromptSlot.DocumentScoped, c =>
            c.Suppressed ? string.Empty : AssemblyEditingGuideFor(c.Request.DocType)),
    };
}
