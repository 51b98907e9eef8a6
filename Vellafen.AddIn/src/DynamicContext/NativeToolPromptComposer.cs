/*
 * Builds the system-prompt text that tells the model which native tools it has, derived from the
 * contracts in AgentToolRegistry, split into a head that holds on every document and a
 * document-scoped DocumentGuidance. BuildComposedPrompt walks each enabled feature tool, compares
 * its standing across the reachable document types, and sorts it into a full block, a
 * load-on-demand table or the refused list. DeferredProbes adds the read-only probes from
 * ProbeToolCatalog the same way. Calls with no routed set, and the three capability summaries, are
 * served from values computed once when the type initialises. CapabilityBoundaryEntries closes
 * both the summaries and the document-scoped section.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext
{
    /// <summary>
    /// Composes the NATIVE TOOL INVENTORY section of the system prompt from
    /// <see cref="AgentToolRegistry.NativeFeatureToolNames"/> and the registry's tool contracts.
    ///
    /// The inventory is built FROM the registry, not written next to it. If a tool is not
    /// registered, it does not exist.
    /// </summary>
    public static class NativeToolPromptComposer
    {
        /// <summary>
        /// The phrase every load-on-demand category heading carries.
        /// </summary>
        public const string LoadWithFindTools = "LOAD WITH find_tools:";

        /// <summary>The heading of the document-conditioned part of the inventory.</summary>
        public const string DocumentScopeHeading = "TOOLS THIS DOCUMENT CHANGES";

        /// <summary>
        /// The heading of the capability-boundaries section. Every boundary entry and the
        /// routing rule that ends the section carry it.
        /// </summary>
        private const string CapabilityBoundariesHeading = "CAPABILITY BOUNDARIES — no native tool covers these:\n";

        /// <summary>
        /// Identifies the capability-boundaries routing rule among document-scoped entries.
        /// </summary>
        private const string CapabilityBoundariesRouting = "the capability boundaries routing rule";

        /// <summary>The heading of the refused-tools block.</summary>
        public const string NeedsADifferentDocumentHeading = "NEEDS A DIFFERENT DOCUMENT";

        /// <summary>
        /// The shortest usable capability clause. Clause detection checks only the first
        /// separator marker, so a use-when whose marker comes this early, or that has none,
        /// is kept as its own clause.
        /// </summary>
        private const int ShortestUsefulCapabilityClause = 25;

        /// <summary>Build the composed NATIVE TOOL INVENTORY prompt section.</summary>
        /// <remarks>
        /// No routed set means no deferral: the inventory keeps listing every callable tool,
        /// which is what a caller compiling the section for static rules wants.
        /// </remarks>
        public static string Compose() => _cached.Item1 + _cached.Item2.Render();

        /// <summary>
        /// The altitude summary of VELLAFEN's native capabilities. Derived from the same registry as the table.
        /// </summary>
        /// <remarks>
        /// Phrased for the turn that can act. A read-only turn cannot, and is told as much, so
        /// sending it a doing-framed list misstates what the turn is for.
        /// </remarks>
        public static string ComposeCapabilitySummary(bool canChangeTheModel, ModelCapabilities? capabilities = null)
        {
            // A read-only turn gets the reference-only summary whatever the capabilities say, so
            // the provider-search question is never asked for it.
            if (!canChangeTheModel)
            {
                // Built once at type initialisation, so every call returns the same string
                // instance.
                return _capabilitySummaryForAReadOnlyTurn;
            }

            // When the provider searches tools itself, the summary omits the per-tool lines,
            // because each tool already arrives in the tool list with its purpose.
            return DeferredToolPolicy.SearchedByTheProvider(capabilities)
                ? _capabilitySummaryForAMutatingTurnTheProviderSearches
                : _capabilitySummaryForAMutatingTurnThatLoadsTools;
        }

        /// <summary>
        /// Build the inventory as two system blocks: the part that holds on every document,
        /// and the document-scoped part rendered as a string.
        /// </summary>
        public static (string LoadedSection, string DeferredSection) ComposeParts(
            IReadOnlyCollection<string>? routedToolNames,
            TurnExecutionPolicy turnPolicy,
            ModelCapabilities? capabilities = null,
            string? docType = null,
            int apiTargetYear = 2020)
        {
            // ComposeGuidedParts does all the work; this overload only flattens the
            // document-scoped entries through Render so the caller gets two plain strings.
            var (head, guidance) = ComposeGuidedParts(routedToolNames, turnPolicy, capabilities, docType, apiTargetYear);
            // Render joins the guidance preamble and its entries; the head is passed through
            // untouched.
            return (head, guidance.Render());
        }

        /// <summary>
        /// The same two blocks with their document-scoped part kept as entries, for the
        /// caller that assembles the system prompt. The strings
        /// <see cref="ComposeParts"/> returns are the <c>Render()</c> form of the pair
        /// handed back here.
        /// </summary>
        internal static (string LoadedSection, DocumentGuidance Deferred) ComposeGuidedParts(
            IReadOnlyCollection<string>? routedToolNames,
            TurnExecutionPolicy turnPolicy,
            ModelCapabilities? capabilities,
            string? docType,
            int apiTargetYear)
        {
            // With no routed set every other argument is ignored: the cached pair was built with
            // the Agent policy, no capabilities, no document and the fixed target year, so its
            // document-scoped part always reads as if no document is open.
            if (routedToolNames == null)
            {
                // The cached tuple is shared by every caller, so its DocumentGuidance must not be
                // changed by one of them.
                return _cached;
            }

            // A routed set, even an empty one, always rebuilds from the registry; an empty set
            // filters every tool out and leaves only the fixed routing, plan and policy text.
            return BuildComposedPrompt(routedToolNames, turnPolicy, capabilities, docType, apiTargetYear);
        }

        /// <summary>
        /// Build the inventory as one string: both parts of <see cref="ComposeParts"/> joined.
        /// </summary>
        public static string Compose(
            IReadOnlyCollection<string>? routedToolNames,
            TurnExecutionPolicy turnPolicy,
            ModelCapabilities? capabilities = null,
            string? docType = null,
            int apiTargetYear = 2020)
        {
            // Same composition as ComposeParts, with the document-scoped string appended straight
            // after the head.
            var (head, deferred) = ComposeParts(routedToolNames, turnPolicy, capabilities, docType, apiTargetYear);
            return head + deferred;
        }

        /// <summary>
        /// Where <paramref name="toolName"/> sits for one session state. Every choice in the
        /// composer is a function of the pair, which is why its output is a cache key.
        /// </summary>
        private static ToolStanding StandingOf(string toolName, string? docType, bool deferralActive, TurnExecutionPolicy turnPolicy)
        {
            // Refusal is tested first, so a tool the document refuses is never reported as
            // deferred, even when deferral is active and the tool would otherwise stay unloaded.
            if (DeferredToolPolicy.ScopeRefusesDocument(toolName, docType))
            {
                return ToolStanding.Refused;
            }

            // Deferred needs both an active deferral and a tool that DeferredToolPolicy does not
            // keep loaded for this document and turn policy.
            if (deferralActive && !DeferredToolPolicy.StaysLoaded(toolName, docType, turnPolicy))
            {
                return ToolStanding.Deferred;
            }

            // Everything neither refused nor deferred falls through to Blocked, the standing that
            // gets a full block in the inventory.
            return ToolStanding.Blocked;
        }

        /// <summary>
        /// The tool's standing is asked once per reachable document type rather than once,
        /// so a tool whose standing depends on the document cannot be mistaken for a
        /// document-invariant one.
        /// </summary>
        private static bool StandingIsDocumentInvariant(string toolName, bool deferralActive, TurnExecutionPolicy turnPolicy)
        {
            // The null document type is the reference every other reachable type is compared
            // against.
            var first = StandingOf(toolName, ReachableDocumentTypes[0], deferralActive, turnPolicy);
            // Stops at the first type whose standing differs. For example, a tool refused only on
            // Drawing is Blocked for null, Part and Assembly but Refused for Drawing, so it
            // returns false there.
            for (var i = 1; i < ReachableDocumentTypes.Length; i++)
            {
                if (StandingOf(toolName, ReachableDocumentTypes[i], deferralActive, turnPolicy) != first)
                {
                    // One differing standing is enough to move the tool out of the head and into
                    // the document-scoped part.
                    return false;
                }
            }

            // All four types agree, so the standing computed with a null document holds on any of
            // them.
            return true;
        }

        /// <summary>
        /// The read-only probes in the turn's routed set whose schemas are not kept loaded,
        /// each with its purpose.
        ///
        /// A probe's schema carries its purpose already, so naming the bare id forces one
        /// tool search round-trip just to learn what the probe is for. Empty when nothing
        /// is deferred.
        /// </summary>
        private static List<(string Name, string Purpose)> DeferredProbes(
            IReadOnlyCollection<string>? routedToolNames,
            bool deferralActive,
            string? docType,
            int apiTargetYear,
            TurnExecutionPolicy turnPolicy)
        {
            // Without a routed set, or with deferral off, every probe the turn can call is already
            // loaded, so none is reported as deferred.
            if (routedToolNames == null || !deferralActive)
            {
                return new List<(string, string)>();
            }

            // One context is built and shared by every description hook below, carrying the routed
            // names and the API target year.
            var catalogEntry = new ProbeToolSpecContext(
                routedToolNames.ToList(),
                false,
                apiTargetYear);

            // A probe may appear in more than one catalog; grouping by name first keeps the entry
            // from the earliest catalog (Probes, then Implementation, then Advisors) and stops
            // ToDictionary from throwing on the duplicate key.
            var purposes = ProbeToolCatalog.Probes
                .Concat(ProbeToolCatalog.Implementation)
                .Concat(ProbeToolCatalog.Advisors)
                .GroupBy(probe => probe.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // Native feature tools and find_tools are excluded because they are listed elsewhere.
            // So are names that do not reach this document and names that stay loaded. The rest
            // are de-duplicated without regard to case and sorted ordinally so the text is stable
            // between turns. A name missing from every catalog keeps an empty purpose, which
            // AppendProbeCategories prints as the bare name.
            return routedToolNames
                .Where(name => !AgentToolRegistry.IsNativeFeatureTool(name))
                .Where(name => !string.Equals(name, "find_tools", StringComparison.OrdinalIgnoreCase))
                .Where(name => DeferredToolPolicy.ReachesDocument(name, docType))
                .Where(name => !DeferredToolPolicy.StaysLoaded(name, docType, turnPolicy))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.Ordinal)
                .Select(name => (
                    name,
                    purposes.TryGetValue(name, out var p)
                        ? DeferredToolSummary.Of(name, SafeDescription(p, catalogEntry))
                        : string.Empty))
                .ToList();
        }

        /// <summary>
        /// A probe's description, or empty when its description hook throws, so one probe
        /// cannot take the whole prompt with it.
        /// </summary>
        private static string SafeDescription(ProbeToolContract probe, ProbeToolSpecContext context)
        {
            // A null description is turned into an empty one, just as a throwing hook is.
            try
            {
                return probe.Description(context) ?? string.Empty;
            }
            catch
            {
                // Swallowing every exception here means a broken probe only loses its purpose
                // line; the probe itself is still listed.
                return string.Empty;
            }
        }

        /// <summary>
        /// True when <paramref name="prompt"/> carries <paramref name="toolName"/>'s block:
        /// the name on a line of its own, followed by an indented line.
        /// </summary>
        public static bool AdvertisesToolBlock(string prompt, string toolName)
        {
            // Ordinal and case-sensitive: the name must sit on its own line, preceded by a newline
            // and followed by a line that starts with the two-space indent ToolBlock writes before
            // USE WHEN, ROUTING or COMPOSITION.
            return prompt.Contains("\n" + toolName + "\n  ", StringComparison.Ordinal);
        }

        /// <summary>
        /// The document types the composed prompt can name a tool on, no document included.
        /// </summary>
        private static readonly string?[] ReachableDocumentTypes = { null, "Part", "Assembly", "Drawing" };

        /// <summary>
        /// Returns the fixed head as a string and the document-scoped part as entries. Both _cached
        /// (with a null routed set) and ComposeGuidedParts use it.
        /// </summary>
        private static (string, DocumentGuidance) BuildComposedPrompt(
            IReadOnlyCollection<string>? routedToolNames,
            TurnExecutionPolicy turnPolicy,
            ModelCapabilities? capabilities,
            string? docType,
            int apiTargetYear)
        {
            // Case-insensitive, so a routed name matches the registry name regardless of
            // capitalisation.
            var routed = routedToolNames == null
                ? null
                : new HashSet<string>(routedToolNames, StringComparer.OrdinalIgnoreCase);
            // The same policy is passed to every standing query, for tools and for probes alike.
            var turnPolicyForStanding = turnPolicy;

            // Native tool routing comes first, ahead of every category table. The one
            // job of this inventory is to keep the model from going to emit_solidworks_macro
            // when a typed native tool covers the operation.
            var sb = new StringBuilder();

            // The opening text is identical whatever the routed set, so it heads both the cached
            // inventory and every per-turn one.
            sb.Append("VELLAFEN NATIVE TOOLS — ALWAYS PREFER OVER VBA:").Append('\n');
            sb.Append("The following tools execute synchronously on the SolidWorks COM layer and return a result immediately").Append('\n');
            sb.Append("in this same turn. Use them INSTEAD of emit_solidworks_macro WHENEVER the user's request matches a tool's").Append('\n');
            sb.Append("USE WHEN clause — even when the operation touches a sketch (e.g. setting a sketch dimension is handled").Append('\n');
            sb.Append("by sketch_set_dimension, NOT by VBA). Do NOT call get_registry_tool_info or get_vba_pattern before calling").Append('\n');
            sb.Append("a native tool — the tool schema is the spec. A tool's success JSON confirms the CALL ran; whether").Append('\n');
            sb.Append("the model itself was read back is stated on the result (see VERIFICATION under MULTI-STEP below).").Append('\n');
            // The shared return-envelope statement sits inside the head so every composed
            // inventory carries it.
            sb.Append(NativeToolReturnEnvelope.PromptStatement).Append('\n');

            // Deferral needs both a routed set and capabilities for which DeferredToolPolicy
            // enables it, so the cached build never defers.
            var deferralActive = routedToolNames != null && DeferredToolPolicy.IsEnabledFor(capabilities);
            // Provider search is only considered once deferral is active; without it every tool is
            // listed in full and nothing is searched.
            var active = deferralActive && DeferredToolPolicy.SearchedByTheProvider(capabilities);

            // This paragraph appears only with a routed set, the case in which each tool's USE
            // WHEN sits in its schema and the blocks below leave it out.
            if (routedToolNames != null)
            {
                sb.Append(deferralActive
                    ? "Every tool below states its own USE WHEN in its schema, so the entries here"
                    : "Every tool below is callable this turn and states its own USE WHEN in its schema, so the entries here").Append('\n');
                sb.Append("carry only what the schema does not: how a tool is chosen over its neighbours, and the chains it").Append('\n');
                sb.Append("belongs to. Read a tool's schema for what it does and how to call it.").Append('\n');
            }
            // The blank line closes the preamble before the first tool block.
            sb.Append('\n');

            // Tools deferred on every document; their table goes in the head.
            var routableDeferredTools = new List<string>();
            // Tools deferred on this document but not on all; their table goes into the
            // document-scoped part.
            var deferredTools = new List<string>();
            // Tools refused on this document but not on all, listed under NEEDS A DIFFERENT
            // DOCUMENT.
            var nothingRoutable = new List<string>();
            // Full blocks for tools whose standing depends on the document.
            var documentBlocks = new List<DocumentGuidanceEntry>();

            // Iterates in registry order, so blocks appear in the order tools are registered.
            foreach (var (name, contract) in EnumerateTools())
            {
                // Tools outside the routed set are skipped entirely: no block, no table entry, no
                // refusal line.
                if (routed != null && !routed.Contains(name))
                {
                    continue;
                }

                // Invariance is asked before standing so a tool that behaves the same everywhere
                // lands in the head, which holds on every document.
                var invariant = StandingIsDocumentInvariant(name, deferralActive, turnPolicyForStanding);
                // An invariant tool is asked with a null document because its answer is the same
                // on all of them; only the others are asked about the active document.
                var standing = StandingOf(name, invariant ? null : docType, deferralActive, turnPolicyForStanding);

                // Each tool falls into exactly one of four places: nowhere, a deferred table, a
                // head block, or a document-scoped block.
                if (standing == ToolStanding.Refused)
                {
                    // A refused tool gets no block; one refused only on some documents is
                    // named under NEEDS A DIFFERENT DOCUMENT.
                    if (!invariant)
                    {
                        // A tool refused on every reachable document is dropped silently, since no
                        // document would let it run.
                        nothingRoutable.Add(name);
                    }
                }
                else if (standing == ToolStanding.Deferred)
                {
                    (invariant ? routableDeferredTools : deferredTools).Add(name);
                }
                else if (invariant)
                {
                    // The flag says whether USE WHEN is already in the schema: true with a routed
                    // set, false for the cached inventory, which therefore prints USE WHEN in each
                    // block.
                    AppendToolBlock(sb, name, contract, routedToolNames != null);
                }
                else
                {
                    // The block is built as a string rather than appended, because it goes into
                    // the document-scoped entries instead of the head.
                    var block = ToolBlock(name, contract, routedToolNames != null);
                    // An empty block means the schema already says everything, so no entry is
                    // added.
                    if (block is { Length: > 0 })
                    {
                        // The third value is left empty for tool blocks, unlike the
                        // capability-boundary entries, which carry their heading there.
                        documentBlocks.Add(new DocumentGuidanceEntry(name, block, string.Empty));
                    }
                }
            }

            // Probes use the active document directly, since DeferredProbes filters on
            // ReachesDocument for it.
            var deferredProbes = DeferredProbes(routedToolNames, deferralActive, docType, apiTargetYear, turnPolicy);
            // Probes whose standing is the same on every document are listed in the head.
            var advisorProbes = deferredProbes
                .Where(p => StandingIsDocumentInvariant(p.Name, deferralActive, turnPolicyForStanding))
                .ToList();
            // The remaining probes depend on the document and are passed to the document-scoped
            // part unless the provider searches.
            var inventoryProbes = deferredProbes.Except(advisorProbes).ToList();

            // Under provider search one notice covers every deferred tool and probe, and no
            // category table is written anywhere.
            if (active)
            {
                // The count adds head-deferred tools, document-deferred tools and all deferred
                // probes; zero writes nothing.
                AppendSearchedTools(sb, routableDeferredTools.Count + deferredTools.Count + deferredProbes.Count);
            }
            else
            {
                // Explanations are printed here; the document-scoped tables print theirs only when
                // the matching head table was empty (see the flags passed to
                // BuildDocumentScopedSection).
                AppendNativeCategories(sb, routableDeferredTools, explain: true);
                AppendProbeCategories(sb, advisorProbes, explain: true);
            }

            // These names back rule 1 for tools that have no head block.
            var nativeNames = AgentToolRegistry.NativeFeatureToolNames
                .Where(NativeToolSwitches.IsEnabled);
            // A tool is named when some reachable document gives it a standing other than Blocked,
            // meaning it is deferred or refused somewhere. A tool that is Blocked on every
            // document already has its block above and is left out.
            var nativeScope = (routed == null ? nativeNames : nativeNames.Where(routed.Contains))
                .Where(name => ReachableDocumentTypes.Any(type => StandingOf(name, type, deferralActive, turnPolicyForStanding) != ToolStanding.Blocked))
                .ToList();
            // The rule block is the same for every turn apart from its wording, which changes with
            // the routed set (below versus above) and with whether loft and sweep are in scope.
            sb.Append("ROUTING RULE (precedence — native tools ALWAYS win):").Append('\n');
            sb.Append(routedToolNames != null
                ? "  1. If the operation matches the USE WHEN of ANY native tool listed below → use that native tool."
                : "  1. If the operation matches the USE WHEN of ANY native tool above → use that native tool.").Append('\n');
            // With no tool to name, the generic sentence keeps the rule without an empty list.
            sb.Append(nativeScope.Count > 0
                ? "     Every tool with a block above is native, and so is each of these — NEVER use VBA for any of them: " + string.Join(", ", nativeScope) + "."
                : "     Every tool named above is native — NEVER use VBA for any of them.").Append('\n');
            sb.Append("  2. Only fall back to emit_solidworks_macro for operations NOT covered by any native tool above. Examples:").Append('\n');
            sb.Append("       • Anything under CAPABILITY BOUNDARIES below that names a VBA route — call it with that API.").Append('\n');
            // The loft and sweep reminder is written only when either tool can be in scope: always
            // for the cached inventory, otherwise only if one of them is routed.
            if (routed == null || routed.Contains("create_loft") || routed.Contains("create_sweep"))
            {
                sb.Append(routedToolNames != null
                    ? "       • Anything no native tool lists under USE WHEN (loft and sweep ARE native — use create_loft / create_sweep, NOT VBA)."
                    : "       • Anything the native tools above do not list under USE WHEN (loft and sweep ARE native — use create_loft / create_sweep, NOT VBA).").Append('\n');
            }
            else
            {
            // Same rule without the loft and sweep aside; the indentation differs from the sibling
            // branch but the emitted text does not.
            sb.Append(routedToolNames != null
                ? "       • Anything no native tool lists under USE WHEN."
                : "       • Anything the native tools above do not list under USE WHEN.").Append('\n');
            }
            // Repeats the earlier instruction inside the numbered rule so it holds within the
            // precedence list too.
            sb.Append("  3. NEVER call get_registry_tool_info or get_vba_pattern for any operation a native tool covers.").Append('\n');
            // From here to the end of the head the text is fixed and is the same for every routed
            // set, policy and document.
            sb.Append('\n');

            // The verification, completion and failure policies follow the chaining rule because
            // they govern how the results of a chain are read.
            sb.Append("MULTI-STEP (native tools chain in one turn):").Append('\n');
            sb.Append("  Native tools run in emission order within a batch — each executes immediately and is already committed.").Append('\n');
            sb.Append("  Never close a native chain with emit_solidworks_macro, and never output [ANSWER] between steps.").Append('\n');
            sb.Append("  VERIFICATION IS THE HOST'S JOB, and every mutating result tells you which of you did it:").Append('\n');
            sb.Append("    • \"hostVerified\" — the host already read this change back off the model. Do NOT re-probe it.").Append('\n');
            sb.Append("    • \"verificationRequired\" — it could not, and names the probes that settle it. Run exactly").Append('\n');
            sb.Append("      those, in the SAME batch as your next mutating call, so they cost no extra round.").Append('\n');
            sb.Append("  A result with neither needs nothing. Probe beyond that only when you need the answer to DECIDE").Append('\n');
            sb.Append("  the next step — which face, which edge, what it measures.").Append('\n');
            sb.Append('\n');
            // The status names here are the receipt values the model is told to check before
            // claiming success.
            sb.Append("  COMPLETION AUTHORITY: ").Append("The host MutationReceipt is completion authority. Only verified_changed or verified_idempotent permits a success summary or [ANSWER]. Treat verification_pending, verification_indeterminate, and verification_failed as not done.").Append('\n');
            sb.Append('\n');
            sb.Append("  FAILURE POLICY — a failed native tool is NOT a turn-ender:").Append('\n');
            sb.Append("    → The failing result carries userFacingMessage and the recovery guidance the host attaches for").Append('\n');
            sb.Append("      that tool and that error. That is the correction to make — you do not have to derive it.").Append('\n');
            sb.Append("    → Your next message is that corrected call. Never [ANSWER], never an apology, never VBA.").Append('\n');
            sb.Append("    → Never undo a step that succeeded because a later one failed. Fix forward.").Append('\n');
            sb.Append("    → [ANSWER] only when every plan step is built, or you are genuinely stuck and say so honestly.").Append('\n');
            sb.Append('\n');
            // The plan rules are written into every head, including read-only turns; the text
            // itself tells the model to omit the plan in Ask mode.
            sb.Append("TASK PLAN (Agent mode — required for a MULTI-STEP build, before any model-changing tool):").Append('\n');
            sb.Append("  When a request needs more than one feature, your plan is a Cursor-style todo list: a breakdown of").Append('\n');
            sb.Append("  the steps you will execute, which you then work through in order and stick to.").Append('\n');
            sb.Append("  A SINGLE model change does NOT need a plan — call its native tool and confirm it. This turn's own").Append('\n');
            sb.Append("  instructions say which of the two it is; follow them rather than planning as a ritual.").Append('\n');
            sb.Append("  COMMIT THE PLAN FIRST — but in the SAME BATCH, not in a round of its own. In a multi-step build,").Append('\n');
            sb.Append("  emit update_plan with your full step list (every step status=pending) AHEAD of the first").Append('\n');
            sb.Append("  model-changing call, in the SAME tool_use batch. That is the normal shape and it costs no extra").Append('\n');
            sb.Append("  round — do NOT spend a round on the plan alone. If that update_plan does not commit, the mutating").Append('\n');
            sb.Append("  call in the batch will be HELD (not executed) and you will be asked to plan first. You MAY call").Append('\n');
            sb.Append("  read-only probe tools (list_features, get_body_topology, capture_model_screenshot, get_selection, …)").Append('\n');
            sb.Append("  first when you genuinely need them to plan.").Append('\n');
            sb.Append("  Steps describe WHAT will happen, not HOW — keep them user-facing: no tool names, no code, no API names,").Append('\n');
            sb.Append("  no internal business logic. These steps are shown to the user as todos, so they must be quality, plain-English.").Append('\n');
            sb.Append("  TRACK PROGRESS THROUGH update_plan — it is how the host and the user see your real state.").Append('\n');
            sb.Append("  Use the status-only `progress` delta for these (see CALL SHAPE below); the step texts stay as committed:").Append('\n');
            sb.Append("    • a step's work executed AND its verification probes passed → status='completed';").Append('\n');
            sb.Append("    • genuinely stuck after recovery attempts → status='blocked' with an honest note (this is the ONLY").Append('\n');
            sb.Append("      legitimate way to surrender a step — never claim success).").Append('\n');
            sb.Append("  Mark a step completed in the SAME round as the tool call that finishes it — including the last.").Append('\n');
            sb.Append("  The host applies the revision either way and simply HOLDS a completion the round's work did not").Append('\n');
            sb.Append("  earn (no tool ran, or its mutation failed), telling you which. Never spend a round on a bare tick.").Append('\n');
            sb.Append("  In the update that completes a step, mark the step your next calls build status='in_progress' — in").Append('\n');
            sb.Append("  plan order or not — so each call is shown under the step it serves.").Append('\n');
            sb.Append("  You may ADD steps mid-build with update_plan when you discover work; keep existing step ids stable.").Append('\n');
            sb.Append("  A step CANNOT be dropped — one a call leaves out stays. And a step's TEXT is the REQUIREMENT: never rewrite").Append('\n');
            sb.Append("  it to describe its own outcome ('...(chamfers not applied)', '...target not reachable'). That edits").Append('\n');
            sb.Append("  away the thing you were asked for. Keep the text and set status=blocked with an honest note instead —").Append('\n');
            sb.Append("  the user must still be able to read what was asked for next to what was not built.").Append('\n');
            sb.Append("  Every step must be achievable with what VELLAFEN actually has: the native feature tools, sketch tools,").Append('\n');
            sb.Append("  and probes listed above. Build each step from those. Do NOT plan a step around a capability that does").Append('\n');
            sb.Append("  not exist; decompose it into operations that do (e.g. realize a feature as sketch + extrude/cut + fillet).").Append('\n');
            sb.Append("  Omit the plan for a single model change, and in Ask mode (read-only answers).").Append('\n');
            // The examples show the array form for the first call and the status-only progress
            // delta for later updates.
            sb.Append("  CALL SHAPE: the first update_plan call carries the WHOLE plan — steps is an ARRAY:").Append('\n');
            sb.Append("    first call:   update_plan(steps=[{text:\"…\",status:\"pending\",kind:\"boss_extrude\"},{text:\"…\",status:\"pending\",kind:\"fillet\"}])").Append('\n');
            sb.Append("    adding work:  update_plan(steps=[{text:\"NEW step\",status:\"pending\",kind:\"hole\"}]) — only the new step; committed steps stay.").Append('\n');
            sb.Append("  Do NOT emit one update_plan call per step, and do not send a step as loose top-level fields.").Append('\n');
            sb.Append("  For a STATUS CHANGE, never re-send steps — use the cheap status-only delta:").Append('\n');
            sb.Append("    update_plan(progress=[{id:2,status:\"completed\"}])").Append('\n');
            sb.Append('\n');
            // This closing paragraph sends reporting rules elsewhere so they are not stated twice.
            sb.Append("NOT NATIVELY SUPPORTED: if a step has no native tool and cannot be decomposed into native").Append('\n');
            sb.Append("  operations, still TRY — creatively with native tools, or the VBA path for that one step.").Append('\n');
            sb.Append("  How to report it to the user is stated once, in the final-summary rules.").Append('\n');
            sb.Append('\n');
            // The double blank line separates the head from whatever the caller places after it,
            // usually the document-scoped part.
            sb.Append('\n');

            // The head is frozen here; nothing added after this point reaches it.
            var head = sb.ToString();

            // When the provider searches, deferred names reach the model through its tool
            // list, so the document-scoped part carries no category tables.
            IReadOnlyList<string> documentScoped = active ? Array.Empty<string>() : deferredTools;
            // Probes that depend on the document are dropped under provider search for the same
            // reason as the deferred tools.
            IReadOnlyList<(string, string)> reachesElsewhere = active ? Array.Empty<(string, string)>() : inventoryProbes;

            // The explain flags are true only when the head printed no table of that kind, so the
            // explanation paragraph appears once, in whichever part lists the tools.
            var guidance = BuildDocumentScopedSection(
                docType, documentBlocks, documentScoped, reachesElsewhere,
                nothingRoutable,
                explainNativeCategories: routableDeferredTools.Count == 0,
                explainProbeCategories: advisorProbes.Count == 0);
            // The head is a plain string while the guidance is returned as entries, so the caller
            // can render it or place its entries separately.
            return (head, guidance);
        }

        private static void AppendSearchedTools(StringBuilder sb, int searchable)
        {
            // Naming a mechanism when there is nothing here to search is how a model goes
            // looking for it.
            if (searchable == 0)
            {
                // With nothing deferred there is nothing to search for, so the notice is left out
                // altogether.
                return;
            }

            // The notice names no tools, because with provider search they arrive through the tool
            // list itself.
            sb.Append("DEFERRED TOOLS — your tool list also names native tools and read-only probes whose schemas are not").Append('\n');
            sb.Append("  loaded yet, each with its purpose. They are native VELLAFEN tools. Any of them becomes callable the").Append('\n');
            sb.Append("  moment tool search loads it, so name every one this work needs in one search. They are still").Append('\n');
            sb.Append("  native: NEVER fall back to emit_solidworks_macro for an operation named there just because its").Append('\n');
            sb.Append("  schema is not loaded. Loading a probe does not call it; never answer a measurement from memory or").Append('\n');
            sb.Append("  a screenshot because its schema is not loaded.").Append('\n');
            sb.Append('\n');
        }

        /// <summary>
        /// The native tools whose schemas load through find_tools, each with its summary.
        /// </summary>
        private static void AppendNativeCategories(StringBuilder sb, IReadOnlyList<string> deferred, bool explain)
        {
            // An empty list writes nothing, not even the heading; BuildDocumentScopedSection
            // relies on this to skip empty entries.
            if (deferred.Count == 0)
            {
                return;
            }

            // Every load-on-demand heading contains LoadWithFindTools so callers can find it by
            // that phrase.
            sb.Append("NATIVE TOOL CATEGORIES — " + LoadWithFindTools).Append('\n');
            if (explain)
            {
                sb.Append("  These are native VELLAFEN tools. Any of them that is not already in your tool list becomes").Append('\n');
                sb.Append("  callable the moment you pass its name to find_tools, so name every one this work needs in").Append('\n');
                sb.Append("  one call. They are still native: NEVER fall back to emit_solidworks_macro for an operation").Append('\n');
                sb.Append("  named here just because its schema is not loaded.").Append('\n');
            }

            foreach (var name in deferred)
            {
                // The summary is derived with no probe description, from the tool name alone.
                sb.Append("  ").Append(name).Append(": ").Append(DeferredToolSummary.Of(name, null)).Append('\n');
            }

            sb.Append('\n');
        }

        /// <summary>
        /// The read-only probes whose schemas load through find_tools, each with its purpose.
        /// </summary>
        private static void AppendProbeCategories(StringBuilder sb, IReadOnlyList<(string Name, string Purpose)> probes, bool explain)
        {
            // An empty list writes nothing, for the same reason as the native table.
            if (probes.Count == 0)
            {
                return;
            }

            sb.Append("READ-ONLY PROBES — " + LoadWithFindTools).Append('\n');
            if (explain)
            {
                sb.Append("  Naming one of these to find_tools does not call it, it loads it. Never answer a").Append('\n');
                sb.Append("  measurement from memory or a screenshot because its schema is not on the wire.").Append('\n');
            }

            foreach (var (name, purpose) in probes)
            {
                // A probe with no known purpose is printed as its bare name, without the colon.
                sb.Append("  ").Append(name).Append(purpose.Length > 0 ? ": " + purpose : string.Empty).Append('\n');
            }

            sb.Append('\n');
        }

        /// <summary>
        /// Build one of the three capability summaries: read-only, mutating with tools loaded
        /// through find_tools, or mutating with tools the provider searches.
        /// </summary>
        private static string BuildCapabilitySummary(bool canChangeTheModel, bool searchedByTheProvider)
        {
            var sb = new StringBuilder();

            // The provider-search variant lists no per-tool lines: tools reach the model through
            // its tool list.
            if (canChangeTheModel && searchedByTheProvider)
            {
                sb.Append("VELLAFEN NATIVE CAPABILITIES — ALWAYS PREFER OVER VBA:").Append('\n');
                sb.Append("Every operation VELLAFEN performs natively, synchronously, this turn is a tool in your tool list, each").Append('\n');
                sb.Append("with its purpose. Call the one the work needs — its own schema carries the arguments and the").Append('\n');
                sb.Append("preconditions. A tool that is not loaded yet loads through tool search in the same response.").Append('\n');
                sb.Append('\n');
                // Boundaries never print VBA routes in a summary; with provider search the turn
                // can change the model, so VBA is described as runnable.
                AppendCapabilityBoundaries(sb, includeVbaRoutes: false, docType: null, canRunVbaThisTurn: true);
                return sb.ToString();
            }

            // The remaining two variants share the per-tool list below and differ only in their
            // framing paragraph.
            if (canChangeTheModel)
            {
                sb.Append("VELLAFEN NATIVE CAPABILITIES — ALWAYS PREFER OVER VBA:").Append('\n');
                sb.Append("Each line is an operation VELLAFEN performs natively, synchronously, this turn. Call the one the").Append('\n');
                sb.Append("work needs — its own schema carries the arguments and the preconditions. A tool that is not on").Append('\n');
                sb.Append("your list yet becomes callable the moment you name it to find_tools.").Append('\n');
            }
            else
            {
                sb.Append("VELLAFEN NATIVE CAPABILITIES (reference only — this turn CANNOT change the model):").Append('\n');
                sb.Append("Each line is an operation VELLAFEN performs natively when the user runs the request in Agent mode.").Append('\n');
                sb.Append("Use this to answer feasibility questions accurately and to name the right operation when you explain").Append('\n');
                sb.Append("one. You cannot call any of these this turn: do not draft a build, do not emit a macro, and never").Append('\n');
                sb.Append("imply the model was changed.").Append('\n');
            }

            sb.Append('\n');
            // Every enabled feature tool with a contract gets one line, including tools that only
            // rework existing work.
            foreach (var (name, contract) in EnumerateTools())
            {
                // Only the capability clause of USE WHEN is printed, so each tool takes a single
                // line unless the clause itself spans lines.
                AppendBullet(sb, "  " + name + " — ", CapabilityClause(contract.UseWhen));
            }

            sb.Append('\n');
            // A read-only turn is told Agent mode can run a VBA route rather than that it runs
            // now.
            AppendCapabilityBoundaries(sb, includeVbaRoutes: false, docType: null, canRunVbaThisTurn: canChangeTheModel);
            return sb.ToString();
        }

        private static void AppendCapabilityBoundaries(StringBuilder sb, bool includeVbaRoutes = true, string? docType = null, bool canRunVbaThisTurn = true)
        {
            // The heading is written even when no boundary exists, in which case only the routing
            // rule follows it.
            sb.Append(CapabilityBoundariesHeading);
            foreach (var entry in CapabilityBoundaryEntries(includeVbaRoutes, docType, canRunVbaThisTurn))
            {
                sb.Append(entry.Text);
            }
        }

        /// <summary>
        /// One entry per capability boundary that serves <paramref name="docType"/> (every
        /// boundary when it is null), closed by the boundaries' routing rule.
        /// </summary>
        private static IEnumerable<DocumentGuidanceEntry> CapabilityBoundaryEntries(bool includeVbaRoutes, string? docType, bool canRunVbaThisTurn)
        {
            // The boundaries are read when the sequence is enumerated, not when this method is
            // called.
            foreach (var boundary in CapabilityBoundaries.Current())
            {
                // A null document type keeps every boundary; otherwise only those that serve the
                // document are kept.
                if (docType != null && !boundary.Serves(docType))
                {
                    continue;
                }

                var line = new StringBuilder();
                line.Append("  • ").Append(boundary.Domain).Append(": ").Append(boundary.Detail);
                var hasVbaRoute = !string.IsNullOrEmpty(boundary.VbaRoute);
                // Without routes each entry ends on its own line and only notes that a VBA route
                // exists; with routes the route is printed on an indented line beneath.
                if (!includeVbaRoutes)
                {
                    line.Append(hasVbaRoute ? " A VBA route exists for this." : string.Empty).Append('\n');
                }
                else
                {
                    line.Append('\n');
                    if (hasVbaRoute)
                    {
                        line.Append("    VBA route: ").Append(boundary.VbaRoute).Append('\n');
                    }
                }

                // The Domain keys the entry, and the third value carries the same heading that
                // AppendCapabilityBoundaries writes ahead of the entries in the summary form.
                yield return new DocumentGuidanceEntry(boundary.Domain, line.ToString(), CapabilityBoundariesHeading);
            }

            // The routing rule is always the last entry, even when the document filter dropped
            // every boundary; its wording depends on whether this turn can run VBA.
            yield return new DocumentGuidanceEntry(
                CapabilityBoundariesRouting,
                "  Prefer decomposing into native tools when that gives the same geometry (e.g. the keyway recipe above) —\n"
                + "  native is typed, verified and faster.\n"
                + (canRunVbaThisTurn
                    ? "  Where a VBA route is named, emit_solidworks_macro RUNS it and returns the real result, so it is a normal step\n"
                      + "  you may plan, batch and retry; where none is named, say plainly it cannot be built here. Never fake it either way."
                    : "  Where a VBA route exists, Agent mode can run it; where none does, say plainly it cannot be built here.\n"
                      + "  Never fake it either way.")
                + "\n\n",
                CapabilityBoundariesHeading);
        }

        /// <summary>
        /// The document-scoped part of the inventory: the blocks whose standing depends on the
        /// document, the refused tools, the load-on-demand tables and the capability boundaries
        /// that serve this document.
        /// </summary>
        private static DocumentGuidance BuildDocumentScopedSection(
            string? docType,
            IReadOnlyList<DocumentGuidanceEntry> blocks,
            IReadOnlyList<string> deferred,
            IReadOnlyList<(string Name, string Purpose)> probes,
            IReadOnlyList<string> refused,
            bool explainNativeCategories,
            bool explainProbeCategories)
        {
            // A blank, null or Unknown document type is reported as no document open.
            var documentState = string.IsNullOrWhiteSpace(docType) || VellafenDocTypes.Is(docType, "Unknown")
                ? "no document is open"
                : "the active document is a " + docType;
            // The preamble is kept outside the entry list and is passed to DocumentGuidance
            // separately.
            var preamble = DocumentScopeHeading + " — " + documentState + ". Everything above holds on every document; this section is\n"
                + "the part that moves with the one you are in, and it is re-read the moment the document changes.\n\n";

            // Entry order is fixed: document-dependent tool blocks, refused tools, native table,
            // probe table, then capability boundaries.
            var entries = new List<DocumentGuidanceEntry>(blocks);
            if (refused.Count > 0)
            {
                // The refusal text names docType as it was passed in; this entry exists only when
                // at least one routed tool is refused here but not everywhere.
                entries.Add(new DocumentGuidanceEntry(
                    NeedsADifferentDocumentHeading,
                    NeedsADifferentDocumentHeading + " — the active document is a " + docType + ":\n"
                    + "  These are in your tool list but each one is refused on this document, so calling one here\n"
                    + "  costs a round and changes nothing. Open the document it belongs to (create_new_document /\n"
                    + "  activate_document) and its routing and composition arrive with it.\n"
                    + "  " + string.Join(", ", refused) + ".\n\n",
                    string.Empty));
            }

            // Rendered into its own builder so an empty table can be detected by length and left
            // out of the entries.
            var nativeCategories = new StringBuilder();
            AppendNativeCategories(nativeCategories, deferred, explainNativeCategories);
            if (nativeCategories.Length > 0)
            {
                entries.Add(new DocumentGuidanceEntry("NATIVE TOOL CATEGORIES", nativeCategories.ToString(), string.Empty));
            }

            var probeCategories = new StringBuilder();
            AppendProbeCategories(probeCategories, probes, explainProbeCategories);
            if (probeCategories.Length > 0)
            {
                entries.Add(new DocumentGuidanceEntry("READ-ONLY PROBES", probeCategories.ToString(), string.Empty));
            }

            // The document-scoped boundaries include their VBA routes, are filtered to the active
            // document, and always describe VBA as runnable.
            entries.AddRange(CapabilityBoundaryEntries(true, docType, true));
            return new DocumentGuidance(preamble, entries);
        }

        /// <summary>
        /// One line per native tool that can build something new, with its capability clause.
        /// </summary>
        public static IReadOnlyList<string> BuildableCapabilityLines()
        {
            // Tools marked as reworking existing work only are excluded, so each line names
            // something that can be newly built.
            return EnumerateTools()
                .Where(tool => !tool.Contract.ReworksExistingWorkOnly)
                .Select(tool => tool.Name + " — " + CapabilityClause(tool.Contract.UseWhen))
                .ToList();
        }

        /// <summary>
        /// One line per capability boundary, with the first sentence of its detail.
        /// </summary>
        public static IReadOnlyList<string> UnbuildableCapabilityLines()
        {
            // Lists every boundary regardless of document, each cut to the first sentence of its
            // detail.
            return CapabilityBoundaries.Current()
                .Select(boundary => boundary.Domain + ": " + FirstSentence.Of(boundary.Detail))
                .ToList();
        }

        /// <summary>
        /// Every enabled registry tool that is a feature tool with a contract.
        /// </summary>
        private static IEnumerable<(string Name, NativeToolContract Contract)> EnumerateTools()
        {
            // A tool needs a feature tool, a contract and an enabled switch; missing any one of
            // them removes it from every inventory, summary and capability list here.
            return AgentToolRegistry.All
                .Where(t => t.FeatureTool != null && t.Contract != null && NativeToolSwitches.IsEnabled(t.Name))
                .Select(t => (t.Name, t.Contract));
        }

        /// <summary>
        /// Appends the block as ToolBlock builds it; an empty block appends nothing.
        /// </summary>
        private static void AppendToolBlock(StringBuilder sb, string toolName, NativeToolContract contract, bool useWhenIsInTheSchema)
        {
            sb.Append(ToolBlock(toolName, contract, useWhenIsInTheSchema));
        }

        /// <summary>
        /// A tool's block: its name, its USE WHEN when the schema does not carry it, and its
        /// routing and composition. Empty when the schema already says everything.
        /// </summary>
        private static string ToolBlock(string toolName, NativeToolContract contract, bool useWhenIsInTheSchema)
        {
            // When the schema carries USE WHEN and there are no hints or composition, the block
            // would hold only the name, so nothing is returned.
            if (useWhenIsInTheSchema && contract.RoutingHints.Count == 0 && string.IsNullOrWhiteSpace(contract.Composition))
            {
                return string.Empty;
            }

            var sb = new StringBuilder();
            sb.Append(toolName);
            sb.Append('\n');
            // USE WHEN is printed only when the schema does not carry it, which is the case for
            // the cached inventory built without a routed set.
            if (!useWhenIsInTheSchema)
            {
                sb.Append("  USE WHEN: ").Append(contract.UseWhen).Append('\n');
            }

            AppendRoutingAndComposition(sb, contract, "  ");
            // The trailing blank line separates consecutive blocks.
            sb.Append('\n');
            return sb.ToString();
        }

        internal static void AppendRoutingAndComposition(StringBuilder sb, NativeToolContract contract, string indent)
        {
            // Each hint becomes a bullet under ROUTING; a multi-line hint continues on indented
            // lines beneath it.
            if (contract.RoutingHints.Count > 0)
            {
                sb.Append(indent).Append("ROUTING:").Append('\n');
                foreach (var hint in contract.RoutingHints)
                {
                    AppendBullet(sb, indent + "  • ", hint);
                }
            }

            if (!string.IsNullOrWhiteSpace(contract.Composition))
            {
                sb.Append(indent).Append("COMPOSITION:").Append('\n');
                // Composition is split on newlines; empty lines are dropped and each kept line
                // loses trailing whitespace, including a carriage return.
                foreach (var line in contract.Composition.Split('\n'))
                {
                    if (line.Length > 0)
                    {
                        sb.Append(indent).Append("  ").Append(line.TrimEnd()).Append('\n');
                    }
                }
            }
        }

        /// <summary>
        /// The first sentence of a use-when, cut at its first " — " unless that comes too
        /// early to leave a usable clause.
        /// </summary>
        private static string CapabilityClause(string useWhen)
        {
            // For example, "Creating a boss extrusion from a sketch — e.g. …" has its separator at
            // index 39, past 25, so the clause is "Creating a boss extrusion from a sketch".
            var sentence = FirstSentence.Of(useWhen);
            var separator = sentence.IndexOf(" — ", StringComparison.Ordinal);
            // IndexOf returns -1 when there is no separator, which also falls into this branch.
            // For example, "Fillet edges — …" has its separator at index 12, so the whole sentence
            // is kept.
            if (separator <= ShortestUsefulCapabilityClause)
            {
                return sentence;
            }

            // Trailing spaces left before the separator are trimmed off the clause.
            return sentence.Substring(0, separator).TrimEnd();
        }

        /// <summary>
        /// Appends <paramref name="text"/> as a bullet: the first non-empty line after
        /// <paramref name="prefix"/>, every further one indented beneath it.
        /// </summary>
        private static void AppendBullet(StringBuilder sb, string prefix, string text)
        {
            // Blank lines are skipped, so the prefix goes on the first line that has text; a text
            // with no such line writes nothing, not even the prefix.
            var first = true;
            foreach (var line in text.Split('\n'))
            {
                if (line.Length == 0)
                {
                    continue;
                }

                if (first)
                {
                    sb.Append(prefix).Append(line.TrimEnd()).Append('\n');
                    first = false;
                }
                else
                {
                    // Continuation lines take a fixed six-space indent whatever the prefix length.
                    sb.Append("      ").Append(line.TrimEnd()).Append('\n');
                }
            }
        }

        /// <summary>
        /// Built during type initialisation with no routed set, so deferral is off and every tool
        /// gets a full block with its USE WHEN. This must stay below ReachableDocumentTypes, which
        /// the build reads.
        /// </summary>
        private static readonly (string, DocumentGuidance) _cached = BuildComposedPrompt(null, TurnExecutionPolicy.Agent, null, null, 2020);
        /// <summary>
        /// The three summaries are built once during type initialisation and returned unchanged by
        /// ComposeCapabilitySummary.
        /// </summary>
        private static readonly string _capabilitySummaryForAReadOnlyTurn = BuildCapabilitySummary(false, false);
        private static readonly string _capabilitySummaryForAMutatingTurnThatLoadsTools = BuildCapabilitySummary(true, false);
        private static readonly string _capabilitySummaryForAMutatingTurnTheProviderSearches = BuildCapabilitySummary(true, true);

        /// <summary>
        /// Blocked is the standing that gets a full block; Deferred puts a tool in a load-on-demand
        /// table; Refused leaves it out or lists it under NEEDS A DIFFERENT DOCUMENT.
        /// </summary>
        private enum ToolStanding
        {
            Blocked = 0,
            Deferred = 1,
            Refused = 2,
        }
    }
}
