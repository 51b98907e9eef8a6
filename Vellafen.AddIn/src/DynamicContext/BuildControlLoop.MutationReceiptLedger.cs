using System.Text.Json;
using System.Text.Json.Nodes;
using Vellafen.AddIn.Utils;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.AddIn.Core.DynamicContext;

// The seam between a native tool's result and the control loop.
//
// `RecordNativeToolOutcome` is where a result's FACTS are interpreted and its mutation receipt is
// built and pinned on the run.
//
// `RecordProbeOutcome` is where the VERDICT is reasoned: what the inspection that answered a write
// actually established.
//
// The remaining members answer questions about the run's receipts -- what changed, whether it is
// credited as verified success, and whether completion is still blocked.
//
// Receipts attach to the tool result the model already observes and live only as long as the run.
internal static class MutationReceiptLedger
{
    /// <summary>
    /// Linear scan of a five-entry array; ordinal, case-sensitive match, so a key differing only in
    /// case is not treated as host-attached.
    /// </summary>
    internal static bool IsHostAttachedKey(string key) => Array.IndexOf(HostAttachedKeys, key) >= 0;

    // `verificationRequired`, `hostVerified`, `postMutationVerification`, `preMutationState` are
    // written into the outcome JSON by the host, not by the tool. They must NOT be persisted when a
    // tool outcome is serialized into the conversation: they are re-added on every serialization and
    // would grow the prompt with every mutation.
    internal const string ArmedVerificationKey = "verificationRequired";
    internal const string HostVerifiedKey = "hostVerified";
    internal const string PostMutationVerificationKey = "postMutationVerification";
    internal const string PreMutationStateKey = "preMutationState";

    /// <summary>
    /// Every key listed here is stripped when an outcome is serialized into the conversation. A new
    /// host-written key has to be added here too, or it is persisted and re-added on each
    /// serialization.
    /// </summary>
    internal static readonly string[] HostAttachedKeys =
    [
        ArmedVerificationKey,
        HostVerifiedKey,
        PostMutationVerificationKey,
        PreMutationStateKey,
        HostLookKey,
    ];

    // `probes` holds every reading the armed gate mints, so it is also the bulk of that block's
    // size -- and it is re-sent on every step once persisted.
    internal const string PostMutationVerificationProbesKey = "probes";

    // `hostLook` is the host's own look at what a writer changed. Like the other host-attached keys
    // above it must NOT survive serialization.
    internal const string HostLookKey = "hostLook";

    // The tools a solid body can never answer: a sketch and a reference plane leave the model's
    // solid-body count, its bounding box and its mass exactly as they were, so every one of its
    // structural legs is vacuous and waiting for one would wait forever. The test is membership in
    // the curated capability vocabulary, never a string prefix.
    private const PlanCapability BuildsNoSolidGeometry = PlanCapability.Sketch | PlanCapability.ReferenceGeometry;

    // Puts the UNVERIFIED half of the receipt in front of the model at the very point it collects
    // the result it acted on, so the next prompt opens with it.
    internal static string AttachArmedVerificationNotice(LoopExecutionContext ctx, string toolName, string resultJson)
    {
        return RewriteHostBlocks(ctx, toolName, resultJson, result =>
        {
            if (!CarriesALandedMutation(toolName, result)) return false;

            // A gate the run no longer holds open has no directive to carry; drop a stale one.
            if (!ctx.Gate.PostMutationVerificationRequired)
                return result.Remove(ArmedVerificationKey);

            // A host reading and an arming notice never coexist on one outcome, so the outcome JSON
            // never asserts opposite things about the same change.
            result.Remove(HostVerifiedKey);
            result[ArmedVerificationKey] = (JsonNode)BuildControlLoop.PostMutationVerificationContract.ArmedNoticeFor(
                ctx.Gate.CurrentMutationReceipt, ctx.DocType);
            return true;
        });
    }

    // The positive half of the receipt: when the host already read the model itself, the verdict
    // rides out on the outcome it belongs to, so the model is not told to repeat the same probes.
    internal static string AttachHostVerifiedNotice(LoopExecutionContext ctx, string toolName, string resultJson)
    {
        return RewriteHostBlocks(ctx, toolName, resultJson, result =>
        {
            if (ctx.Gate.PostMutationVerificationRequired
                || ctx.Gate.CurrentMutationReceipt is not { HostReadTheModelItself: true } receipt)
            {
                return false;
            }
            if (!CarriesALandedMutation(toolName, result)) return false;

            result.Remove(ArmedVerificationKey);
            result[HostVerifiedKey] = (JsonNode)receipt.Verification.Summary!;
            return true;
        });
    }

    // One predicate for both attachments. Both key on the result's own success field, not on the
    // call merely having been made -- arming a failed create would put a verification contract out
    // over a body that was never made.
    private static bool CarriesALandedMutation(string toolName, JsonObject result)
    {
        return AgentToolRegistry.IsModelMutating(toolName)
               && !BuildControlLoop.IsVerificationProbe(toolName)
               && result["success"] is JsonValue { } landed
               && landed.TryGetValue<bool>(out var landedOk)
               && landedOk;
    }

    // The one place a tool result is parsed, amended, and serialized back. Returns the result
    // untouched -- not re-serialized -- when there is nothing to say, so the common case costs
    // nothing and cannot change how a native tool's bytes look in the ledger.
    private static string RewriteHostBlocks(
        LoopExecutionContext ctx,
        string toolName,
        string resultJson,
        Func<JsonObject, bool> writeVerdict)
    {
        if (string.IsNullOrWhiteSpace(resultJson)) return resultJson;

        // Only a mutating tool, or a result that carries an embedded post-mutation block, can have
        // anything to rewrite.
        if (!AgentToolRegistry.IsModelMutating(toolName)
            && !resultJson.Contains(PostMutationVerificationKey, StringComparison.Ordinal))
        {
            return resultJson;
        }

        try
        {
            if (JsonNode.Parse(resultJson) is not JsonObject result) return resultJson;

            // Non-short-circuit '|' is deliberate: the verdict writer must run even when the probe
            // dump was not rewritten. With '||' a replaced dump would skip the notice entirely.
            var dirty = ReplaceProbeDumpsWithHostReadings(ctx, result) | writeVerdict(result);
            // Re-serializes only when something changed, so an untouched result keeps its exact
            // original bytes.
            return dirty ? result.ToJsonString() : resultJson;
        }
        catch (JsonException)
        {
            // A result that does not parse as JSON is passed through unchanged rather than failing
            // the tool call.
            return resultJson;
        }
    }

    // The embedded dump has done its job once the host has read it. What the model sees instead is
    // the host's own readings, one list per probe that ran.
    private static bool ReplaceProbeDumpsWithHostReadings(LoopExecutionContext ctx, JsonObject result)
    {
        if (result[PostMutationVerificationKey] is not JsonObject block
            || block["probes"] is not JsonObject dump)
        {
            return false;
        }

        var readings = ProbeEvidenceDigest(ctx.Gate.CurrentVerificationEvidence, dump.Select(p => p.Key));
        // Returns no change when the host's readings already equal the dump, so a result is not
        // re-serialized for nothing.
        if (JsonNode.DeepEquals(readings, dump)) return false;

        block["probes"] = readings;
        return true;
    }

    // Everything the host measured itself since the gate armed, under the probe that measured it,
    // in recorded order.
    internal static JsonObject ProbeEvidenceDigest(
        IReadOnlyList<VerificationEvidence> evidence, IEnumerable<string> probesThatRan)
    {
        var digest = new JsonObject();
        foreach (var probe in probesThatRan)
        {
            var readings = new JsonArray();
            foreach (var reading in evidence)
            {
                // Evidence source is matched to the probe name case-insensitively. A probe with no
                // matching evidence still gets an entry, holding an empty array.
                if (string.Equals(reading.Source, probe, StringComparison.OrdinalIgnoreCase))
                    readings.Add(HostReading(reading));
            }
            digest[probe] = readings;
        }

        return digest;
    }

    private static JsonObject HostReading(VerificationEvidence reading)
    {
        var node = new JsonObject
        {
            ["kind"] = JsonSerializer.SerializeToNode(reading.Kind),
            ["successful"] = reading.Successful,
            ["matchesExpected"] = reading.MatchesExpected,
            ["contradictsExpected"] = reading.ContradictsExpected,
            ["summary"] = reading.Summary,
        };
        // The expected value is written only when it has text, so readings without an expectation
        // carry no empty "expected" field.
        if (!string.IsNullOrWhiteSpace(reading.Expected)) node["expected"] = reading.Expected;
        return node;
    }

    // Builds the receipt for a just-landed mutation and pins it on the run, so the completion
    // judgment, the reply footer, and raw tool audits all draw on one receipt.
    internal static void RecordNativeToolOutcome(
        LoopExecutionContext ctx,
        string toolName,
        string resultJson,
        IReadOnlyDictionary<string, object>? input)
    {
        if (!AgentToolRegistry.IsNativeFeatureEngineTool(toolName)) return;

        try
        {
            using var doc = JsonDocument.Parse(resultJson);
            ReadOutcome(ctx, toolName, resultJson, input, doc.RootElement);
        }
        catch (JsonException ex)
        {
            // The result would not parse. Say why nothing was recorded.
            Logger.Debug($"[BuildControlLoop] {toolName} result was not JSON; no outcome recorded: {ex.Message}");
        }
    }


    private static void CreditLandedBatchItems(
        LoopExecutionContext ctx, string toolName,
        JsonElement root, BatchOutcome batch)
    {
        // The envelope may not have been stamped: fall back to a pending receipt named only by the
        // feature name the result carries.
        var stamped = VerificationEvidenceFactory.TryReadMutationReceipt(root);
        // A stamped receipt from a batch is validated as partial. Otherwise the fallback receipt
        // is pending, carries the claimed-success flag as true and is named only by "featureName",
        // which may be null.
        var receipt = stamped is not null
            ? VerificationEvidenceFactory.HostValidatePartialReceipt(toolName, stamped)
            : MutationReceipt.Pending(
                toolName, true, null, null, null, null, ToolPayloadReader.ReadString(root, "featureName"), null, null);
        // Replaces the current receipt and resets its evidence, so later probes are judged against
        // this batch and not an earlier mutation.
        ctx.Gate.CurrentMutationReceipt = receipt;
        ctx.Gate.CurrentVerificationEvidence.Clear();
        ctx.Gate.CurrentVerificationEvidence.AddRange(receipt.Verification.Evidence);

        NativeSuccessAccounting.CreditLandedItems(ctx, toolName, batch.Succeeded);

        // The zero passed here is the same as in the unverified-success path in ReadOutcome.
        CommittedFeatureLedger.RecordCommittedFeature(ctx, toolName, root, 0, receipt.MutationId);

        if (IsCorroboratedGeometryMutation(toolName))
        {
            // Landed-but-unverified is still a mutation that needs verifying.
            ArmPostMutationVerification(ctx, toolName);
        }

        Logger.Info($"[Receipt] {toolName} landed {batch.Succeeded} of {batch.TotalAttempted} item(s) and failed {batch.Failed}; the {batch.Succeeded} that landed are credited to the run ledger so the turn " +
            $"is not accounted as no change at all.");
    }

    // Once the run moves to a different document, every probe reads that document: it can neither
    // confirm nor contradict the committed change, so the gate could never be satisfied. It is
    // released instead, and the receipt stays unverified.
    internal static void ReleaseGateOnDocumentNavigation(LoopExecutionContext ctx, string navigationTool)
    {
        if (!ctx.Gate.PostMutationVerificationRequired) return;

        // Only used for the log message; the fallback text stands in when no receipt or target
        // document is known.
        var armedFor = ctx.Gate.CurrentMutationReceipt?.TargetDocument ?? "the document it changed";

        Logger.Warn(
            $"[Receipt] {navigationTool} moved off '{armedFor}' with its post-mutation verification still armed. " +
            "Every probe from here reads a different document, which can neither confirm nor contradict that change, so the gate is released rather than refusing every later mutation for the rest of the run. The receipt stays unverified.");

        // All four flags are cleared together. Leaving a leg flag set would let a later gate count
        // a probe from the previous document.
        ctx.Gate.PostMutationVerificationRequired = false;
        ctx.Gate.PostMutationVerificationSatisfied = false;
        ctx.Gate.PostMutationSawHierarchyProbe = false;
        ctx.Gate.PostMutationSawStructuralOrVisualProbe = false;
    }

    // True while the gate is armed against the current receipt and the tool in hand is not one that
    // arms the gate itself -- such a success must not replace the mutation the gate speaks for.
    private static bool GateIsOutstandingAgainstAnotherMutation(LoopExecutionContext ctx, string toolName)
    {
        // A tool that arms the gate itself always becomes the new subject, even while an older
        // gate is open.
        if (!ctx.Gate.PostMutationVerificationRequired || IsCorroboratedGeometryMutation(toolName)) return false;

        // The gate NAMES the mutation its probes must speak to.
        var armed = ctx.Gate.ArmedMutationId;
        // Holds the gate only while the armed id still names the current receipt; a null or
        // mismatched id lets the new outcome become the subject.
        return armed is not null
            && string.Equals(armed, ctx.Gate.CurrentMutationReceipt?.MutationId, StringComparison.Ordinal);
    }

    private static void ArmPostMutationVerification(LoopExecutionContext ctx, string toolName)
    {
        if (ctx.Gate.CurrentMutationReceipt is null)
        {
            // Without a receipt no probe evidence can be recorded, so arming here would never clear.
            Logger.Warn($"[Receipt] {toolName} asked for post-mutation verification with no receipt to verify against. The gate is left open: RecordProbeOutcome cannot record evidence without a receipt, so arming it here would refuse every later mutation forever.");
            return;
        }

        // The leg flags for hierarchy and structure are not reset here. Only the required,
        // satisfied and self-verified flags start fresh.
        ctx.Gate.PostMutationVerificationRequired = true;
        ctx.Gate.PostMutationVerificationSatisfied = false;
        ctx.Gate.PostMutationReceiptSelfVerified = false;

        // The gate's directive, naming exactly what its probes must confirm -- captured here, from
        // the mutation in hand, and from nothing else.
        ctx.Gate.ArmedMutationId = ctx.Gate.CurrentMutationReceipt.MutationId;
        // Acceptance evidence gathered before this mutation no longer describes the model, so it
        // is dropped.
        ctx.InvalidateAcceptanceEvidence();
    }

    // The post-mutation gate is satisfied when the hierarchy leg (where it can speak) and the
    // structural leg have both answered, or the receipt verified itself -- and in either case every
    // stated expectation was met, verification did not fail and no rollback failed.
    internal static bool IsPostMutationGateSatisfied(
        bool sawHierarchyProbe, bool sawStructuralOrVisualProbe, VerificationState state, bool rollbackFailed,
        bool receiptSelfVerified = false, bool treeLegCanSpeak = true, bool everyStatedExpectationWasMet = true)
    {
        // When the tree cannot speak to this receipt, the hierarchy leg counts as met. The
        // structural leg is still required unless the receipt verified itself.
        bool hierarchyOk = sawHierarchyProbe || !treeLegCanSpeak;

        // Self-verification stands in only for the legs. A failed verification, a failed rollback
        // or an unmet expectation still blocks the gate.
        return ((hierarchyOk && sawStructuralOrVisualProbe) || receiptSelfVerified)
            && everyStatedExpectationWasMet && state != VerificationState.VerificationFailed && !rollbackFailed;
    }

    private static void ReadOutcome(LoopExecutionContext ctx, string toolName, string resultJson, IReadOnlyDictionary<string, object>? input, JsonElement root)
    {
        // Only a literal JSON true counts as success. A missing field, "true" as a string, or 1
        // all take the failure path.
        if (!root.TryGetProperty("success", out var succProp) || succProp.ValueKind != JsonValueKind.True || !succProp.GetBoolean())
        {
            // A batch that failed at item N is not a tool that did nothing: items before it may have
            // landed, and what they did is the only honest account of what the turn changed.
            if (BatchOutcomeReader.TryRead(root) is { AnyItemLanded: true } batch)
            {
                // A partly landed batch is credited and may settle earlier failures. The call is
                // still recorded below as a failure.
                CreditLandedBatchItems(ctx, toolName, root, batch);
                ctx.Ledger.UnresolvedMutationFailures.SettleWith(toolName, root, input);
            }

            // The failure signature is best-effort; the identical-call ledger records the failure
            // whether or not a key was built.
            RepeatedFailureGuard.TryBuildFailureSignature(toolName, resultJson, out var toolFailureKey);
            IdenticalCallLedger.RecordFailure(ctx.Gate, toolName, input, toolFailureKey);

            // Record mutating-tool failures so the repair path can see them.
            if (AgentToolRegistry.IsModelMutating(toolName))
            {
                FeaturesKeptForRepair.NoteFailedCall(ctx, root);

                ctx.Gate.LastNativeMutationFailed = true;

                ctx.Ledger.UnresolvedMutationFailures.RecordFailedCall(toolName, root, input);
            }

            return;
        }


        // A result with no stamped receipt gets a compatibility receipt built from the result
        // itself.
        var receipt = VerificationEvidenceFactory.TryReadMutationReceipt(root);
        var parsed = receipt is not null
            ? VerificationEvidenceFactory.HostValidateReceipt(toolName, receipt, root)
            : VerificationEvidenceFactory.BuildCompatibilityReceipt(toolName, root);

        // Prefers the component document, then the component path, then the target document as the
        // place the unsaved change lives.
        UnsavedMutationGate.NoteSuccessfulNativeCall(
            ctx,
            toolName,
            root,
            parsed.ComponentDocument ?? parsed.ComponentPath ?? parsed.TargetDocument);

        // A receipt the host found contradicted must not settle an earlier failure.
        if (parsed.Verification.State != VerificationState.VerificationFailed)
            ctx.Ledger.UnresolvedMutationFailures.SettleWith(toolName, root, input);

        if (GateIsOutstandingAgainstAnotherMutation(ctx, toolName))
        {
            // Record the outcome without arming. `CurrentMutationReceipt` and
            // `CurrentVerificationEvidence` stay on the receipt the outstanding gate speaks for.
            ctx.Gate.RecordRunMutationReceipt(parsed); // stash the receipt, but leave the gate armed

            Logger.Info(
                $"[Receipt] {toolName} was recorded without becoming the verification subject — the " +
                $"post-mutation gate is still outstanding against '{ctx.Gate.CurrentMutationReceipt?.ExpectedFeatureName}'. " +
                "A tool that does not arm the gate must not be able to clear it.");
        }
        else
        {
            ctx.Gate.CurrentMutationReceipt = parsed;
            ctx.Gate.CurrentVerificationEvidence.Clear();
            ctx.Gate.CurrentVerificationEvidence.AddRange(parsed.Verification.Evidence);

            // The pending mutation is credited once its verification completes.
            ctx.Gate.PendingMutationToolName = toolName;
            ctx.Gate.PendingMutationResultJson = resultJson;

            // Input is copied into a case-insensitive dictionary. Later changes to the caller's
            // dictionary do not reach the deferred credit.
            ctx.Gate.PendingMutationInput = input is null
                ? null
                : input.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
        }

        // A native mutation that failed to roll back leaves the model in a partial state.
        // Continuing would let the model build on it, so mark this as fatal and hard-stop.
        if (parsed.Rollback?.Failed == true ||
            parsed.Verification.State == VerificationState.RollbackFailed)
        {
            // Returns before gate arming and success crediting, so a mutation with a failed
            // rollback is never credited.
            ctx.Gate.LastNativeMutationFailed = true;
            ctx.Gate.RollbackFailureIsFatal = true;
            ctx.Gate.RunnerBlockHardStopSummary =
                "VELLAFEN stopped because rollback failed. The model may contain a partial, unverified change; inspect or restore it manually before continuing.";
            return;
        }

        if (IsCorroboratedGeometryMutation(toolName))
        {
            // The claim verifies itself when the receipt shows a semantic host readback, or, in
            // exploration scope, when the host verified the body's birth or the atomic hole action.
            // Anything else arms the post-mutation probes.
            bool hostSelfVerified = ctx.Scope == AgentScope.Exploration
                                   && (VerificationEvidenceFactory.ReceiptHasHostBirthVerification(parsed)
                                       || VerificationEvidenceFactory.ReceiptHasAtomicHoleActionVerification(parsed));
            if (parsed.VerifiedSuccess
                && (VerificationEvidenceFactory.ReceiptHasSemanticReadback(parsed) || hostSelfVerified))
            {
                // Self-verification clears the armed id as well. A stale id would keep
                // GateIsOutstandingAgainstAnotherMutation true for later tools.
                ctx.Gate.PostMutationVerificationRequired = false;
                ctx.Gate.PostMutationVerificationSatisfied = true;
                ctx.Gate.PostMutationReceiptSelfVerified = true;
                ctx.Gate.ArmedMutationId = null;
                ctx.InvalidateAcceptanceEvidence();
            }
            else
            {
                ArmPostMutationVerification(ctx, toolName);
            }
        }

        // Credited immediately only when the receipt itself reports verified success. A mutation
        // that armed the gate is credited later, by PromotePendingMutationIfVerified.
        if (parsed.VerifiedSuccess)
        {
            NativeSuccessAccounting.CommitVerifiedSuccess(
                ctx,
                toolName,
                root,
                input,
                parsed.MutationId);
        }
        else if (CommittedFeatureLedger.IsUndoTool(toolName))
        {
            // The model removed a feature, so count it off or stand down the gate it armed.
            NativeSuccessAccounting.RetireGateAfterUndo(ctx, root);
        }
        else
        {
            // A success that was not verified still records what it committed.
            CommittedFeatureLedger.RecordCommittedFeature(ctx, toolName, root, 0, parsed.MutationId);
        }
    }

    // Records the model's OWN probe call against the receipt the gate is armed for.
    internal static void RecordProbeOutcome(LoopExecutionContext ctx, string toolName, string resultJson)
    {
        // Every agent-originated tool result is examined for the host's own measurements, probe or not.
        ProbeMeasurementHarvester.NoteExistingSolidBody(ctx, toolName, resultJson);
        // These harvesters run before the probe filter below, so measurements in non-probe results
        // are still collected.
        ProbeMeasurementHarvester.NoteEmptyDocument(ctx, toolName, resultJson);
        ProbeMeasurementHarvester.NoteConceptMeasurements(ctx, toolName, resultJson);

        // Filters on the tool name first, so its cost lands only on probe results.
        InterferenceFinding.Note(ctx, toolName, resultJson);

        // Only a verification probe can confirm the commitment it answers.
        if (!BuildControlLoop.IsVerificationProbe(toolName)) return;

        // With no receipt the evidence would have nothing to evaluate against, so a probe before
        // any mutation is ignored.
        if (ctx.Gate.CurrentMutationReceipt == null) return;

        var evidence = VerificationEvidenceFactory.CreateProbeEvidence(ctx, toolName, resultJson);
        // A probe that yields no evidence moves no leg and leaves the gate as it was.
        if (evidence.Count == 0) return;

        ctx.Gate.CurrentVerificationEvidence.AddRange(evidence);
        var priorState = ctx.Gate.CurrentMutationReceipt.Verification.State;
        // The receipt is re-evaluated against all evidence gathered since it was set, not only
        // this probe's.
        ctx.Gate.CurrentMutationReceipt =
            MutationReceiptEvaluator.Evaluate(
                ctx.Gate.CurrentMutationReceipt,
                ctx.Gate.CurrentVerificationEvidence,
                ctx.Gate.CurrentMutationReceipt.Rollback);

        // Log the evidence that turned the receipt into a verification failure.
        if (ctx.Gate.CurrentMutationReceipt.Verification.State == VerificationState.VerificationFailed
            && priorState != VerificationState.VerificationFailed)
        {
            // Only the first evidence item is logged as the cause, even when one probe yields
            // several.
            var causeOfDowngrade = evidence[0];
            Logger.Warn(
                $"[Receipt] {ctx.Gate.CurrentMutationReceipt.ToolName} " +
                $"('{ctx.Gate.CurrentMutationReceipt.ExpectedFeatureName}') flipped {priorState} → " +
                $"VerificationFailed on {causeOfDowngrade.Kind}/{causeOfDowngrade.Source}. Expected='{causeOfDowngrade.Expected}' " +
                $"contradicts={causeOfDowngrade.ContradictsExpected}. {causeOfDowngrade.Summary} " +
                $"SAW: {DescribeTreeNames(causeOfDowngrade.After)}");
        }

        // Only a HIERARCHY probe advances the hierarchy leg; structural probes advance the
        // structural leg.
        var probe = evidence[0];
        // Only the first evidence item decides the legs. The hierarchy leg also needs semantic
        // evidence; the structural leg needs only success.
        if (probe.Semantic && probe.Successful && BuildControlLoop.IsHierarchyVerificationProbe(toolName))
            ctx.Gate.PostMutationSawHierarchyProbe = true;

        if (probe.Successful && BuildControlLoop.IsStructuralVerificationProbe(toolName))
            ctx.Gate.PostMutationSawStructuralOrVisualProbe = true;

        ctx.Gate.PostMutationVerificationSatisfied = GateSatisfied(ctx);

        // Runs only while the gate is still required. Otherwise a satisfied but already released
        // or self-verified gate would credit the pending mutation a second time.
        if (ctx.Gate.PostMutationVerificationRequired && ctx.Gate.PostMutationVerificationSatisfied)
        {
            ctx.Gate.PostMutationVerificationRequired = false;
            PromotePendingMutationIfVerified(ctx);
            ctx.Ledger.NativeFeatureEngineSucceededThisLoop = true;
            ctx.Ledger.NativeFeatureEngineFailedThisLoop = false;

            // Blocks counted against the run are forgiven only when a probe actually clears the
            // gate.
            RunnerBlockAccounting.ForgiveBlocksOnVerificationProgress(ctx.Gate);
        }
    }

    // The probes the open gate is still waiting on: the tree probes until a hierarchy probe has
    // answered, and the structural probes until the structural leg has answered.
    internal static IReadOnlyCollection<string> ProbesTheOpenGateIsWaitingOn(LoopExecutionContext ctx)
    {
        // Returns an empty set whenever the gate is not armed, including after a release on
        // navigation.
        if (!ctx.Gate.PostMutationVerificationRequired) return Array.Empty<string>();

        // The set is case-insensitive, so a probe listed under both legs appears once.
        var expectedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!ctx.Gate.PostMutationSawHierarchyProbe)
        {
            foreach (var name in BuildControlLoop.PostMutationVerificationContract.HierarchyProbesFor(ctx.Gate.CurrentMutationReceipt, ctx.DocType))
                expectedNames.Add(name);
        }

        if (!PostMutationGate.StructuralLegAnswered(ctx))
        {
            foreach (var name in BuildControlLoop.PostMutationVerificationContract.StructuralProbes)
                expectedNames.Add(name);
        }

        return expectedNames;
    }

    // Whether the current receipt's gate is satisfied by the legs that have answered so far.
    internal static bool GateSatisfied(LoopExecutionContext ctx)
    {
        var receipt = ctx.Gate.CurrentMutationReceipt;
        if (receipt is null) return false;
        return IsPostMutationGateSatisfied(
            ctx.Gate.PostMutationSawHierarchyProbe,
            PostMutationGate.StructuralLegAnswered(ctx),
            receipt.Verification.State,
            receipt.Rollback?.Failed == true,
            ctx.Gate.PostMutationReceiptSelfVerified,
            PostMutationGate.TreeLegCanSpeak(receipt),
            receipt.Verification.EveryStatedExpectationWasMet);
    }

    // What the receipts confessed about results they could not reconcile, without duplicates.
    internal static IReadOnlyList<string> Substitutions(LoopExecutionContext ctx)
    {
        var shifts = new List<string>();
        foreach (var receipt in ctx.Gate.RunMutationReceipts.Values)
        {
            foreach (var note in receipt.Substitutions)
            {
                // List.Contains keeps first-seen order and removes duplicates with an ordinal,
                // case-sensitive match. The cost is quadratic in the number of notes.
                if (!shifts.Contains(note)) shifts.Add(note);
            }
        }

        return shifts;
    }

    // Changes this run made whose receipts suspect they broke something downstream.
    internal static IReadOnlyList<HostFinding> OutstandingCollateral(LoopExecutionContext ctx) =>
        ReceiptsIn(ctx, VerificationState.BreakageSuspected)
            .Select(receipt => Naming(new HostFinding(HostFindingKinds.BrokeDownstream), receipt))
            .ToList();

    // Changes this run only partly confirmed. A batch names its unconfirmed items and how many of
    // the requested items landed; any other receipt is named by what it acted on.
    internal static IReadOnlyList<HostFinding> PartlyLandedChanges(LoopExecutionContext ctx) =>
        ReceiptsIn(ctx, VerificationState.PartiallyVerified)
            .Select(receipt =>
            {
                var shortfall = MutationReceiptEvaluator.ShortfallOf(receipt);
                // A shortfall gives batch detail: Count is the items that landed, Total the items
                // requested, and Names the unconfirmed ones.
                return shortfall is not null
                    ? new HostFinding(HostFindingKinds.PartlyConfirmed)
                    {
                        Names = shortfall.Unconfirmed,
                        Count = shortfall.Landed,
                        Total = shortfall.Requested,
                    }
                    : Naming(new HostFinding(HostFindingKinds.PartlyConfirmed), receipt);
            })
            .ToList();

    // Names the finding by the receipt's expected feature name when it has one, otherwise by the
    // tool that produced it.
    private static HostFinding Naming(HostFinding finding, MutationReceipt receipt) =>
        !string.IsNullOrWhiteSpace(receipt.ExpectedFeatureName)
            ? finding with { Names = [receipt.ExpectedFeatureName] }
            : finding with { Activities = HostFinding.ActivitiesOf([receipt.ToolName]) };

    private static IEnumerable<MutationReceipt> ReceiptsIn(LoopExecutionContext ctx, VerificationState state) =>
        ctx.Gate.RunMutationReceipts.Values.Where(receipt => receipt.Verification.State == state);

    internal static VerificationReceipt CurrentVerificationReceipt(LoopExecutionContext ctx)
    {
        // The receipt travels with the mutation. Only when nothing was captured is there no receipt.
        return ctx.Gate.CurrentMutationReceipt?.Verification ?? new VerificationReceipt
        {
            State = VerificationState.Unverifiable,
            Summary = "No mutation receipt was available for host verification.",
        };
    }

    internal static bool HasVerifiedReceipt(LoopExecutionContext ctx)
    {
        return ctx.Gate.CurrentMutationReceipt?.VerifiedSuccess == true;
    }

    /// True for the tools whose capability is a sketch or reference geometry.
    internal static bool CreatesNoSolidGeometry(string toolName) =>
        (PlanCapabilityVocabulary.OfTool(toolName) & BuildsNoSolidGeometry) != 0;

    /// Decides whether a tool result arms the post-mutation gate: the tool changes the model, is
    /// not an undo, does not write only to disk, and creates solid geometry a probe can corroborate.
    internal static bool IsCorroboratedGeometryMutation(string? toolName)
    {
        if (string.IsNullOrWhiteSpace(toolName)) return false;

        // All four conditions must hold. An undo, a disk-only write, a sketch or a reference plane
        // never arms the gate.
        return  AgentToolRegistry.IsModelMutating(toolName)
                && !CommittedFeatureLedger.IsUndoTool(toolName)
                && !AgentToolRegistry.WritesOnlyToDisk(toolName)
               // Sketches and reference planes create no solid body, so no probe can corroborate
               // a body claim for them.
               && !CreatesNoSolidGeometry(toolName);
    }

    /// True only when every geometry mutation this run made has a receipt the host read itself.
    /// Returns false if no geometry mutation published one, so a run that changed nothing cannot
    /// silently pass.
    internal static bool AllGeometryMutationsHostVerified(LoopExecutionContext ctx)
    {
        int geometryMutations = 0;
        foreach (var receipt in ctx.Gate.RunMutationReceipts.Values)
        {
            // Receipts from non-geometry tools are skipped, not counted. A run with only sketches
            // therefore returns false.
            if (!IsCorroboratedGeometryMutation(receipt.ToolName)) continue;
            geometryMutations++;
            if (!receipt.HostReadTheModelItself) return false;
        }

        // An empty run returns false here, so a run with no geometry mutation never passes.
        return geometryMutations > 0;
    }

    private static string DescribeTreeNames(string? afterJson)
    {
        if (string.IsNullOrWhiteSpace(afterJson)) return "(no payload)";
        try
        {
            using var doc = JsonDocument.Parse(afterJson);
            if (!doc.RootElement.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
                return "(no items array)";
            var names = new List<string>();
            foreach (var item in items.EnumerateArray())
            {
                if (item.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String)
                    names.Add(n.GetString() ?? "");
                // At most 40 names are listed. The cap is checked after each add, so exactly 40
                // can be logged.
                if (names.Count >= 40) break;
            }
            // "?" marks a payload that does not say whether the tree view is complete.
            var complete = doc.RootElement.TryGetProperty("viewIsCompleteTree", out var c) ? c.ToString() : "?";
            return $"complete={complete} [{string.Join(", ", names)}]";
        }
        catch
        {
            // Used only for a log line, so any parse fault becomes a marker rather than an
            // exception.
            return "(unparseable)";
        }
    }

    // True when any run mutation failed and was never rebuilt.
    internal static bool AnyRunMutationFailed(LoopExecutionContext ctx)
    {
        return FailedRunMutations(ctx).Count > 0;
    }

    // Run-scoped rollback failures -- fail even when the step produced the feature.
    internal static bool AnyRunRollbackFailed(LoopExecutionContext ctx)
    {
        foreach (var receipt in ctx.Gate.RunMutationReceipts.Values)
        {
            if (receipt.Verification.State == VerificationState.RollbackFailed) return true;
            if (receipt.Rollback?.Failed == true) return true;
        }

        return false;
    }

    // Names whose run-scoped receipt proves the feature was committed by a verified success.
    private static HashSet<string> RebuiltFeatureNames(LoopExecutionContext ctx)
    {
        var rebuilt = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var receipt in ctx.Gate.RunMutationReceipts.Values)
        {
            var name = receipt.ExpectedFeatureName ?? "";
            // A failure is forgiven only by a verified success recorded under the same name,
            // matched case-insensitively.
            if (receipt.VerifiedSuccess && !string.IsNullOrWhiteSpace(name)) rebuilt.Add(name);
        }

        return rebuilt;
    }

    // Failed mutations recorded on any run receipt that were never rebuilt. Order stays run-scoped
    // so messages match receipt-ledger order for the same loop.
    internal static IReadOnlyList<string> FailedRunMutations(LoopExecutionContext ctx)
    {
        var failed = new List<string>();
        var rebuilt = RebuiltFeatureNames(ctx);
        foreach (var receipt in ctx.Gate.RunMutationReceipts.Values)
        {
            var expectedFeature = receipt.ExpectedFeatureName ?? "";
            // Receipts with no feature name are never matched to a rebuild, so their failures are
            // always reported.
            if (!string.IsNullOrWhiteSpace(expectedFeature) && rebuilt.Contains(expectedFeature)) continue;

            // A failed rollback is reported whatever the verification state. A contradicted
            // verification counts only when the tool claimed success.
            string? reason = receipt.Verification.State switch
            {
                VerificationState.RollbackFailed => "an undo of it did not complete",
                _ when receipt.Rollback?.Failed == true => "an undo of it did not complete",
                VerificationState.VerificationFailed when receipt.ClaimedSuccess =>
                    "it reported success but the model came back contradicting it",
                _ => null,
            };

            if (reason is not null)
            {
                var label = string.IsNullOrWhiteSpace(receipt.ExpectedFeatureName)
                    ? receipt.ToolName
                    : $"{receipt.ToolName} ({receipt.ExpectedFeatureName})";
                failed.Add($"{label} — {reason}");
            }
        }

        return failed;
    }

    // This run's analogue of `AllGeometryMutationsHostVerified`, widened to every mutation.
    internal static bool AllMutationsHostVerified(LoopExecutionContext ctx)
    {
        var mutations = 0;
        foreach (var receipt in ctx.Gate.RunMutationReceipts.Values)
        {
            mutations++;
            // Any receipt the host did not read itself fails the whole run; an empty run returns
            // false.
            if (!receipt.HostReadTheModelItself) return false;
        }

        return mutations > 0;
    }

    // Credits the pending mutation to the success ledger once its gate is satisfied, since
    // mutations armed for verification are not credited when they land.
    private static void PromotePendingMutationIfVerified(LoopExecutionContext ctx)
    {
        var receipt = ctx.Gate.CurrentMutationReceipt;
        // A suspected breakage is never credited as success, even with both legs answered.
        if (receipt is null || receipt.Verification.State == VerificationState.BreakageSuspected) return;
        if (
            !IsPostMutationGateSatisfied(
                ctx.Gate.PostMutationSawHierarchyProbe,
                PostMutationGate.StructuralLegAnswered(ctx),
                receipt.Verification.State,
                receipt.Rollback?.Failed == true,
                ctx.Gate.PostMutationReceiptSelfVerified,
                PostMutationGate.TreeLegCanSpeak(receipt))
            )
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(ctx.Gate.PendingMutationToolName)
            || string.IsNullOrWhiteSpace(ctx.Gate.PendingMutationResultJson))
        {
            return;
        }

        JsonDocument pendingDoc;
        try
        {
            // The stored result is parsed again, because a JsonDocument from the landing call
            // would already be disposed.
            pendingDoc = JsonDocument.Parse(ctx.Gate.PendingMutationResultJson);
        }
        catch (JsonException ex)
        {
            Logger.Warn(
                $"[Agent] pending mutation result for '{ctx.Gate.PendingMutationToolName}' is not valid " +
                $"JSON ({ex.Message}) — it cannot be credited to the success ledger."
            );
            return;
        }

        using (pendingDoc)
        {
            try
            {
                NativeSuccessAccounting.CommitVerifiedSuccess(
                    ctx,
                    ctx.Gate.PendingMutationToolName,
                    pendingDoc.RootElement,
                    ctx.Gate.PendingMutationInput,
                    receipt?.MutationId
                );
            }
            catch (Exception ex)
            {
                // A crediting fault gets its own log rather than falling out as the
                // step-execution error.
                Logger.Error(
                    $"[Agent] crediting '{ctx.Gate.PendingMutationToolName}' to the success ledger THREW: {ex}. " +
                    "The mutation is verified but the run's gate counters are now stale.", null);
                // Returns after logging, so a crediting fault is not treated as a failed step.
                return;
            }
        }
    }
}
