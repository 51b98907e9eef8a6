using Vellafen.FeatureEngine.Audit;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.Shared;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Serialization;
using SolidWorks.Interop.sldworks;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Vellafen.FeatureEngine.Dispatch;

/// <summary>
/// Routes bridge-provided feature tool names to their Feature Engine implementations.
/// </summary>
public sealed class FeatureDispatcher
{
    private readonly ISldWorks _swApp;
    private readonly IOperationAuditSink _auditSink;
    private readonly IReadOnlyDictionary<string, INativeFeatureTool> _tools;

    public FeatureDispatcher(ISldWorks swApp, IOperationAuditSink auditSink, IEnumerable<INativeFeatureTool> tools)
    {
        _swApp = swApp ?? throw new ArgumentNullException(nameof(swApp));
        _auditSink = auditSink ?? throw new ArgumentNullException(nameof(auditSink));
        // Tool names are matched case-insensitively. Two tools whose names differ only by case
        // make ToDictionary throw here, so the dispatcher cannot be built with such a pair.
        _tools = (tools ?? throw new ArgumentNullException(nameof(tools)))
            .ToDictionary(static t => t.Name, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether the given tool name is handled by a registered native implementation in this dispatcher.
    /// Used by the bridge to receive the tool registry grouped by implementation.
    /// </summary>
    public bool Handles(string toolName) => _tools.ContainsKey(toolName);

    /// <summary>
    /// The Feature Engine's own machine-readable description of the named tool's inputs, or
    /// <see langword="null"/> if that tool is not one this dispatcher implements. This is what
    /// the bridge serves at <c>/contracts/{toolName}</c>; the Python coercion layer consumes
    /// it rather than restating the shape, so the truth stays with the implementation.
    /// </summary>
    public NativeToolContract? GetContract(string toolName)
        => _tools.TryGetValue(toolName, out var tool) ? tool.Contract : null;

    /// <summary>
    /// Names of all tools registered here, so the host can hand the bridge a grouped registry
    /// instead of a static CRUD list.
    /// </summary>
    public IEnumerable<string> RegisteredToolNames => _tools.Keys;

    public string Dispatch(string toolName, string inputJson, string requestId)
    {
        // The invariant-culture scope spans the whole dispatch, so number formatting in guards,
        // tools, receipts and the audit entry all use the same wire culture. It is left again even
        // when a guard returns early.
        using (InvariantWireCulture.Enter())
            return DispatchInvariant(toolName, inputJson, requestId);
    }

    /// <summary>
    /// Guards run cheapest and most general first: cancellation, open document, run binding,
    /// read-only, tool lookup, document type, unit hint, selection. Each one returns a JSON
    /// envelope rather than throwing, and none of them touches the model.
    /// </summary>
    private string DispatchInvariant(string toolName, string inputJson, string requestId)
    {
        // Cooperative cancellation: if the run has
        // been stopped, do NOT run the next change. Check at the step boundary, BEFORE doing
        // anything — so no tool can be left half-applied by a stop that arrived mid-step.
        if (RunCancellation.IsStopRequested)
            return OperationResult.Cancelled(toolName).ToJson();

        // The active document is read once and passed down. Every later check and the tool itself
        // act on this instance, even if the active window changes during the call.
        var doc = _swApp.IActiveDoc2;
        if (doc is null)
            return OperationResult.PreconditionFailed("No SolidWorks document is currently open.").ToJson();

        // Lease-vs-active-document guard. Refuse before ANY tool
        // runs — including the save_as/save_or_export family, which the write-class flag
        // alone would otherwise admit against whatever document happens to be active.
        var bindingMismatch = RunDocumentBinding.DescribeMismatch(doc);
        if (bindingMismatch is not null)
            return OperationResult.PreconditionFailed(bindingMismatch).ToJson();

        // Read-only guard: a write to a document another application holds open read-only
        // cannot be saved, and the call that would need the save stalls on a dialog this
        // headless SolidWorks never shows. Checks deliberately avoid geometry queries —
        // those enumerate bodies and crashed SolidWorks on real files.
        var refusal = ReadOnlyDocumentGuard.RefusalFor(doc, toolName);
        if (refusal is not null)
            return OperationResult.NeedsHumanAction(
                    refusal,
                    "Close the file wherever else it is open (another SolidWorks window or another program), "
                    + "then reopen it here. Or save a copy under a new name with save_or_export and work on the copy.")
                .ToJson();

        // An unknown tool name is reported only after the document guards pass. With no document
        // open, the caller therefore sees the precondition failure, not the unknown-tool error.
        INativeFeatureTool? tool;
        if (!_tools.TryGetValue(toolName, out tool))
            return OperationResult.Error($"Unknown feature tool: {toolName}").ToJson();

        var contract = tool.Contract;

        // The check compares the raw document type integer with the contract's required type. A
        // contract with no DocType accepts any kind of document.
        if (contract.DocType is { } requiredType && doc.GetType() != (int)requiredType)
            return OperationResult.PreconditionFailed($"This operation requires {DocumentTypeNames.Describe(requiredType)} document.").ToJson();

        // A length carrying a foreign unit on a field the tool reads in millimetres.
        // Pre-flight, not normaliser-local, because every implementation reads meters through
        // this one field name — a check wedged into one normaliser is a check some other
        // tool silently lacks. Runs before the selection preflight so a caller naming the
        // wrong field is told that, rather than being told to go select something.
        if (!contract.HonoursUnitHint
            && UnitHintPolicy.ForeignUnitIn(inputJson) is { } foreignUnit)
            return OperationResult.PreconditionFailed(
                    UnitHintPolicy.Refusal(toolName, foreignUnit),
                    "Send the magnitude in the field that names its unit — the millimetre-suffixed "
                    + "one, e.g. radiusMm, depthMm, valueMm.")
                .ToJson();

        // Selection preflight. A tool that trusts the user's live selection is only sound
        // WHILE that selection still caused it: a selection left over from one tool call must
        // not silently become the input to the next.
        if (contract.RequiresSelection && !SelectionPreflight.IsRequirementMet(doc, inputJson, contract))
        {
            // A contract-specific requirement becomes the second field of the refusal. Without
            // one, the generic text is used.
            var requirement = contract.SelectionRequirement ?? "Select an entity first.";
            return OperationResult.PreconditionFailed(
                    "Select a face or edge in the SolidWorks graphics area first, or pass edgePids/facePids/vertexPids "
                    + "from get_selection or locate_edge/locate_face.",
                    requirement)
                .ToJson();
        }

        // The step is registered only after every guard passes. A refused call never opens a
        // cancellation step.
        using var step = RunCancellation.BeginStep(toolName);

        // Agent-write stamp: open around the tool call so any native edit it makes raises
        // observable state for the store's change log.
        AgentMutationStamp.BeginDispatch();
        // EndDispatch sits in finally so the stamp is closed even if ExecuteStamped throws.
        // Otherwise later native edits would still be attributed to the agent.
        try
        {
            return ExecuteStamped(tool, doc, toolName, inputJson, requestId);
        }
        finally
        {
            AgentMutationStamp.EndDispatch();
        }
    }

    /// <summary>
    /// The order matters: checkpoint, execute, drain just-in-time checkpoints, record
    /// non-revertible edits, roll back on failure, attach receipt, annotate, stamp duration, audit.
    /// The receipt needs the rollback outcome, and the audit entry needs the final JSON.
    /// </summary>
    private string ExecuteStamped(
        INativeFeatureTool tool,
        IModelDoc2 doc,
        string toolName,
        string inputJson,
        string requestId)
    {
        using var phase = DispatchPhaseClock.Begin(toolName);

        // Undo operates ON the checkpoint itself (deleting it would snapshot the wrong
        // state), so it takes no checkpoint.
        var takesCheckpoint = !FeatureToolNames.IsUndoTool(toolName);

        // revert_build must not assert the document still COVERS the stack: anchoring is its
        // RECOVERY route, so a revert would be refused by the guard that exists to make it possible.
        var isRevertTool = string.Equals(toolName, "revert_build", StringComparison.OrdinalIgnoreCase);

        // The dispatcher-internal cross-tool checkpoint is the BINDING one now: one snapshot
        // per backend, capturing every registry position, plus the rollback anchor that
        // made this document recoverable.
        IReadOnlyList<BuildCheckpoint> checkpoints;
        using (var checkpointPhase = DispatchPhaseClock.Time("checkpoints"))
        {
            // Undo tools get an empty list, so a failed undo has nothing to roll back to unless
            // just-in-time checkpoints were drained.
            checkpoints = takesCheckpoint
                ? BuildCheckpointSet.Capture(_swApp, doc).Checkpoints
                : Array.Empty<BuildCheckpoint>();

            // An agent write EXTENDS a checkpoint stack — it never builds one:
            // a document with no anchor and no checkpoint yet has nothing to restore to, and
            // that is exactly the state the guard refuses. Restore and discard tools are the
            // EXCEPTION: they restore whatever is registered and never verify a target of their
            // own — refusing them there would refuse the very operation a document the guard
            // rejected at every write needs.
            if (!isRevertTool)
                RunCheckpointRegistry.EnsureCovers(
                    doc,
                    () => BuildCheckpointSet.Capture(_swApp, doc));
        }

        string resultJson;
        bool success;
        IOperationResult? result = null;
        RollbackReceipt? rollback = null;
        IReadOnlyList<BuildCheckpoint> jitCheckpoints = Array.Empty<BuildCheckpoint>();

        // The application context is process-wide. It is set only for the duration of the tool
        // call and cleared in finally, so no tool outside a dispatch sees this SolidWorks
        // instance.
        SwApplicationContext.Set(_swApp);
        // Just-in-time checkpoints can be captured by the tool mid-call only when the step takes
        // checkpoints at all. The same flag gates the drain, keeping begin and drain paired.
        if (takesCheckpoint)
            SwApplicationContext.BeginJustInTimeCheckpoints();
        try
        {
            // Keep view animation off across the tool call AND its verification
            // (background work must not become operator
            // inconvenience). The tool's OWN verification sits inside this scope, so everything
            // it does has the animation bypass present.
            using (DispatchPhaseClock.Time("execute"))
            using (ViewAnimationPause.WhereSolidWorksTakesIt(_swApp))
                result = tool.NormalizeAndExecute(doc, inputJson);

            resultJson = result.ToJson();
            // Success comes from the tool's own claim. It can still be lowered later by a failed
            // rollback, but it is never raised.
            success = result.Success;
        }
        catch (Exception ex)
        {
            // Capture rather than rethrow so serialization, request correlation, auditing, and continued operation
            // remain within the bridge contract.
            resultJson = OperationResult.FromException(ex, ex.Message).ToJson();
            // result stays null on an exception. Rollback then retains nothing for repair, and the
            // receipt falls back to a pending receipt.
            success = false;
        }
        finally
        {
            // Draining in finally means checkpoints a tool captured before throwing still take
            // part in the rollback below.
            if (takesCheckpoint)
                jitCheckpoints = SwApplicationContext.DrainJustInTimeCheckpoints();

            SwApplicationContext.Set(null);
        }

        // Recording happens only on success and before the rollback block, so a failed step, which
        // is rolled back, never marks the build as holding an irreversible edit.
        if (success && !isRevertTool)
            RecordNonRevertibleChangeIfAny(toolName, result, checkpoints, jitCheckpoints);

        // A failed step rolls back whatever it half-built, except what the tool asked to keep
        // for repair, so nothing stacks on partial geometry.
        if (!success && (checkpoints.Count > 0 || jitCheckpoints.Count > 0))
        {
            // Both sets are combined so the step-start snapshot and any mid-call checkpoints are
            // rolled back together.
            var allCheckpoints = checkpoints.Concat(jitCheckpoints).ToList();
            // Names the tool asked to keep survive the rollback so a repair can act on them. With
            // no result, nothing is kept.
            var retained = result?.RetainedForRepair ?? Array.Empty<string>();
            var outcome = FailedStepRollback.Run(allCheckpoints, retained);
            rollback = outcome.Receipt;
            if (outcome.Reverted.Count > 0)
                resultJson = AnnotateAutoRevert(resultJson, outcome.Reverted);
        }

        // When no rollback ran here, a receipt the tool produced itself is used. The dispatcher's
        // own rollback takes precedence.
        rollback ??= (result as OperationResult)?.RollbackReceipt ?? result?.MutationReceipt?.Rollback;

        using (DispatchPhaseClock.Time("receipt"))
            resultJson = AttachMutationReceipt(
                resultJson,
                result,
                toolName,
                requestId,
                doc,
                inputJson,
                success,
                checkpoints.Concat(jitCheckpoints).ToList(),
                rollback);

        // A failed rollback makes the whole step a failure for the audit and duration outcome,
        // matching the envelope rewrite inside AttachMutationReceipt.
        if (rollback?.Failed == true)
            success = false;

        resultJson = AnnotateIgnoredInputFields(resultJson, inputJson, toolName, tool);
        // Elapsed time is read once and used for both the envelope stamp and the audit entry, so
        // the two always agree.
        var elapsedMs = phase.ElapsedMilliseconds;
        resultJson = StampMeasuredDuration(resultJson, elapsedMs);
        phase.RecordOutcome(success);

        // The audit entry stores the fully decorated result JSON, including the receipt, warnings
        // and duration.
        using (DispatchPhaseClock.Time("audit"))
            _auditSink.Append(new OperationAuditEntry
            {
                Timestamp = DateTimeOffset.UtcNow,
                RequestId = requestId,
                Tool = toolName,
                InputJson = inputJson,
                ResultJson = resultJson,
                DurationMs = elapsedMs,
                Success = success
            });

        return resultJson;
    }

    private static string StampMeasuredDuration(string resultJson, long elapsedMs)
    {
        // A zero reading adds nothing, and any existing value is left as it is.
        if (elapsedMs <= 0L)
            return resultJson;
        try
        {
            if (JsonNode.Parse(resultJson) is not JsonObject obj)
                return resultJson;

            // Never overwrite a duration a tool set deliberately — only fill the missing slot,
            // so the change is pure addition for every existing writer.
            if (obj[DurationKey] is JsonValue existing && existing.GetValue<long>() > 0)
                return resultJson;

            // For example, a result with durationMs 0 or no durationMs and elapsedMs 412 gets
            // durationMs 412. A tool-set 90 is kept.
            obj[DurationKey] = elapsedMs;
            return obj.ToJsonString();
        }
        catch
        {
            // A result that is not valid JSON, or has a non-numeric duration, is returned
            // unchanged rather than failing the step.
            return resultJson;
        }
    }

    // Key the bridge reads trace_warnings[] from; mirrors the Python _WARNINGS_KEY in
    // src/vellafen_mcp/envelope_finalizer.py (surfaces on every finalized envelope).
    private const string WarningsKey = "warnings";

    // Must match OperationResult.DurationMs's wire name ("durationMs") byte-for-byte, or the
    // Python finaliser will not recognise the field the dispatcher stamps.
    private const string DurationKey = "durationMs";

    /// <summary>
    /// Appends a receipt for every field of <paramref name="inputJson"/> that could plausibly
    /// be a relative depth <em>and</em> that the executing implementation does not interpret —
    /// and equally for every unrecognised property a contract-backed tool received.
    ///
    /// <para>This is the truthful half of the relative-depth fix. Reinterpreting
    /// the ratio is impossible without changing result semantics for every existing caller, so
    /// the dispatcher instead goes on <em>record</em> that it was handed one. The bridge lifts
    /// these strings verbatim into <c>trace_warnings</c>, where the finaliser hoists them out
    /// so a repair loop reads them without unwrapping the trace.</para>
    ///
    /// <para>Decoration only: a miscounted warning must never turn a successful operation
    /// into a failed one, so any failure here returns <paramref name="resultJson"/> untouched.
    /// </para>
    /// </summary>
    internal static string AnnotateIgnoredInputFields(
        string resultJson,
        string inputJson,
        string toolName,
        INativeFeatureTool tool)
    {
        try
        {
            var warnings = new List<string>(2);

            // Parsing of the input is inside the try. Malformed input JSON therefore yields no
            // warnings, and the step does not fail.
            using (var doc = JsonDocument.Parse(inputJson))
            {
                if (RelativeMagnitudeReader.DescribeIgnoredFields(doc.RootElement, toolName)
                    is { } relativeDepth)
                {
                    warnings.Add(relativeDepth);
                }
            }

            var unknownProperties = UnknownInputProperties.Describe(
                toolName, inputJson, tool.Contract, tool.GetType());
            if (unknownProperties is not null)
                warnings.Add(unknownProperties);

            if (warnings.Count == 0)
                return resultJson;

            // A result whose root is not an object, for example an array, is not decorated.
            if (JsonNode.Parse(resultJson) is not JsonObject obj)
                return resultJson;

            // Append, never replace: some implementations contribute their own warnings
            // (e.g. a boss whose written direction was clamped), and both must survive.
            if (obj[WarningsKey] is not JsonArray existing)
                obj[WarningsKey] = existing = new JsonArray();

            foreach (var warning in warnings)
                existing.Add(JsonValue.Create(warning));

            return obj.ToJsonString();
        }
        catch
        {
            return resultJson;
        }
    }

    /// <summary>
    /// Owns the transition from a raw native execution envelope to the public receipt. The
    /// result's claimed success becomes one typed receipt field; observers prove the actual
    /// outcome, and the evaluator can downgrade the result after reviewing their evidence.
    /// </summary>
    private static string AttachMutationReceipt(
        string resultJson,
        IOperationResult? result,
        string toolName,
        string requestId,
        IModelDoc2 doc,
        string inputJson,
        bool claimedSuccess,
        IReadOnlyList<BuildCheckpoint> checkpoints,
        RollbackReceipt? rollback)
    {
        try
        {
            // A fresh GUID makes the internal mutation id unique even when one request id is
            // reused across calls.
            var internallyScopedId = MutationReceiptScoping.ScopedMutationId(
                requestId,
                Guid.NewGuid().ToString("N"));
            // The requested component is context supplied before SolidWorks resolves the child.
            // Legacy child feature tools may ignore it and mutate the active assembly body.
            var requestedComponent = DocumentContext.IsPart(doc)
                ? null
                : TryReadString(inputJson, "componentPath");
            var inferred = result?.MutationReceipt;
            var intent = MutationIntentPolicy.Infer(toolName);
            var resolvedComponent = ComponentDocumentOf(
                doc,
                inferred?.ComponentPath ?? requestedComponent);
            // A child-capable tool owns the authoritative target and, for assemblies, the
            // component it routed to. Only ordinary tools use the request-derived fallback.
            var mutation = inferred is not null
                ? inferred with
                {
                    ClaimedSuccess = claimedSuccess,
                    Intent = intent,
                    TargetDocument = inferred.TargetDocument ?? SafeDocumentIdentity(doc),
                    ParentDocument = inferred.ParentDocument ?? SafeDocumentIdentity(doc),
                    ComponentPath = inferred.ComponentPath ?? requestedComponent,
                    ComponentDocument = inferred.ComponentDocument ?? resolvedComponent,
                    ExpectedFeatureName = inferred.ExpectedFeatureName ?? result?.FeatureName
                }
                : MutationReceipt.Pending(
                    toolName,
                    claimedSuccess,
                    SafeDocumentIdentity(doc),
                    SafeDocumentIdentity(doc),
                    requestedComponent,
                    resolvedComponent,
                    result?.FeatureName,
                    internallyScopedId,
                    intent);
            // The dispatcher's request is the authority for human-facing correlation. The
            // internal mutation key remains collision-safe, but it is never the identity
            // parsed back by the bridge.
            mutation = MutationReceiptScoping.WithRequestScope(mutation, requestId);

            var evidence = new List<VerificationEvidence>(MutationReceiptScoping.ToReceiptScope(mutation));
            // Names are de-duplicated case-insensitively, so a feature seen by both the step
            // snapshot and a just-in-time checkpoint counts once.
            var addedFeatures = checkpoints
                .SelectMany(checkpoint => checkpoint.AddedFeatureNamesOrEmpty())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Checkpoint evidence is preferred. The feature-count delta is consulted only when it
            // is absent or the intent is not Create.
            if (mutation.Intent == MutationIntent.Create && addedFeatures.Count > 0)
            {
                // The Feature-Engine-owned checkpoint tracks created entries by identity, so it
                // sees features ignored by the frozen SolidWorks type filter.
                evidence.Add(new VerificationEvidence
                {
                    Kind = VerificationEvidenceKind.FeatureTree,
                    Source = "FeatureDispatcher.BuildCheckpoint",
                    MutationId = mutation.MutationId,
                    Target = requestedComponent ?? mutation.TargetDocument,
                    Successful = true,
                    Semantic = true,
                    Changed = true,
                    MatchesExpected = false,
                    Before = "identity-tracked feature-tree checkpoint",
                    After = string.Join(", ", addedFeatures),
                    Summary = "The identity-tracked feature tree gained features during this create mutation. "
                        + "This corroborates that SOMETHING was built; it does not confirm the feature's size, "
                        + "position, or that it is the feature that was asked for."
                });
            }
            else
            {
                var compatibilityTreeEvidence = TryCreateCompatibilityTreeEvidence(
                    mutation,
                    requestedComponent,
                    result?.FeatureCountDelta ?? 0);
                if (compatibilityTreeEvidence is not null)
                    evidence.Add(compatibilityTreeEvidence);
            }

            // An OperationResult's serialized execution geometry is evidence supplied by
            // the executor. It must be appended before residue reconciliation so its
            // confidence is combined with the document observers rather than displacing
            // them after the mutation has already completed.
            AppendExecutorGeometryEvidence(resultJson, mutation, evidence);

            var collateral = CollateralBreakageReceipt.TryCreate(
                mutation, (result as OperationResult)?.CollateralSummary, evidence);
            if (collateral is not null)
                evidence.Add(collateral);

            var evaluated = MutationReceiptEvaluator.Evaluate(mutation, evidence, rollback);
            // A result that does not parse to an object is replaced by a new object holding only
            // the receipt.
            var obj = JsonNode.Parse(resultJson) as JsonObject ?? new JsonObject();
            obj["mutationReceipt"] = JsonSerializer.SerializeToNode(evaluated);

            // Rollback can change the envelope's public verdict without changing the
            // observed receipt. Keep the authoritative typed field and envelope consistent.
            if (rollback?.Failed == true)
            {
                // These overrides make a failed rollback visible in the envelope even when the
                // tool reported success.
                obj["success"] = false;
                obj["errorType"] = "ROLLBACK_FAILED";
                obj["userFacingMessage"] = rollback.Summary;
            }

            return obj.ToJsonString();
        }
        catch
        {
            // Any failure while building the receipt leaves the result envelope as it was, with no
            // receipt added.
            return resultJson;
        }
    }

    /// <summary>
    /// Returns explicitly compatibility-only tree evidence when the current scalar direction
    /// agrees with the mutation intent. A zero delta is ignored because it cannot corroborate
    /// either direction.
    /// </summary>
    private static VerificationEvidence? TryCreateCompatibilityTreeEvidence(
        MutationReceipt mutation,
        string? componentPath,
        int featureCountDelta)
    {
        // For example, Create with a delta of 2 gives evidence, Create with -1 gives none, and a
        // delta of 0 never does.
        var supported = mutation.Intent == MutationIntent.Create && featureCountDelta > 0
            || mutation.Intent == MutationIntent.Delete && featureCountDelta < 0;
        if (!supported)
            return null;

        return new VerificationEvidence
        {
            Kind = VerificationEvidenceKind.FeatureTree,
            Source = "FeatureDispatcher.compatibility.featureCountDelta",
            MutationId = mutation.MutationId,
            Target = componentPath ?? mutation.TargetDocument,
            Successful = true,
            Semantic = true,
            Changed = true,
            MatchesExpected = false,
            Before = "legacy pre-operation feature count",
            After = $"featureCountDelta={featureCountDelta}",
            Summary = "Compatibility-only feature-count evidence moved in the direction of this "
                + "create/delete mutation intent. It corroborates that the tree changed; it confirms "
                + "nothing about the resulting geometry.",
            Metadata = new Dictionary<string, string>
            {
                ["compatibilityOnly"] = "true"
            }
        };
    }

    private static void AppendExecutorGeometryEvidence(
        string resultJson,
        MutationReceipt mutation,
        List<VerificationEvidence> evidence)
    {
        try
        {
            using var document = JsonDocument.Parse(resultJson);
            var executorEvidence = ExecutorGeometryEvidence.TryCreate(document.RootElement, mutation);
            if (executorEvidence is not null)
                evidence.Add(executorEvidence);
        }
        catch (JsonException)
        {
            // Provenance is deliberately separate from the wire-compatible scalar. A malformed
            // enrichment artifact must not invalidate an otherwise observed SolidWorks mutation.
        }
    }

    private static string? TryReadString(string json, string propertyName)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty(propertyName, out var value)
                ? JsonScalarReader.ReadString(value)
                : null;
        }
        catch
        {
            return null;
        }
    }

    private static string? SafeDocumentIdentity(IModelDoc2 doc)
    {
        try
        {
            var path = doc.GetPathName();
            // Unsaved documents have an empty path, so the title identifies them instead.
            return string.IsNullOrWhiteSpace(path) ? doc.GetTitle() : path;
        }
        catch
        {
            return null;
        }
    }

    private static string? ComponentDocumentOf(IModelDoc2 doc, string? componentPath)
    {
        // Only assemblies resolve a component document. A part or a blank path gives null.
        if (componentPath is null || string.IsNullOrWhiteSpace(componentPath) || !DocumentContext.IsAssembly(doc))
            return null;
        try
        {
            var component = AssemblyComponentResolver.ResolveComponent(doc, componentPath).Item1;
            var path = component?.GetPathName();
            return path is { Length: > 0 } ? path : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Drops the cross-tool safety checkpoint so the next build gets a fresh one. The
    /// host calls this when a new build actually starts (a document loads or a new one is
    /// created) — NOT per operation, or the safety net would protect only the last feature.
    /// </summary>
    public void ResetRunCheckpoint()
    {
        // The registry and the run binding are reset together, so a new build never inherits the
        // previous document's lease.
        RunCheckpointRegistry.Reset();
        RunDocumentBinding.Clear();
    }

    /// <summary>
    /// Records, against the live build checkpoint, that this step edited geometry in a
    /// way undo cannot reverse (today: a native fillet). A whole-build revert can then
    /// DECLINE and point at image rollback instead of reporting success while leaving
    /// the fillet behind. An operation with nothing to build against — or one that
    /// changed nothing — records nothing. Never throws into the caller.
    /// </summary>
    private static void RecordNonRevertibleChangeIfAny(
        string toolName,
        IOperationResult? result,
        IReadOnlyList<BuildCheckpoint> checkpoints,
        IReadOnlyList<BuildCheckpoint> jitCheckpoints)
    {
        try
        {
            var detail = string.IsNullOrWhiteSpace(result?.FeatureName)
                ? toolName
                : $"{toolName} on '{result!.FeatureName}'";

            // An undo deletes a feature that cannot come back. It is always recorded, even with no
            // checkpoints.
            if (FeatureToolNames.IsUndoTool(toolName))
            {
                RunCheckpointRegistry.RecordNonRevertibleChange(
                    detail + " (the deleted feature cannot be restored)");
                return;
            }

            // With no checkpoint at all there is nothing to judge against, so nothing is recorded.
            if (checkpoints.Count == 0 && jitCheckpoints.Count == 0)
                return;

            foreach (var checkpoint in checkpoints.Concat(jitCheckpoints))
            {
                if (checkpoint.HasNewFeatures)
                {
                    // A real new feature: whole-build revert can delete it. Record nothing.
                    return;
                }
            }

            // A step whose own readback shows the requested state already held changed nothing.
            if (result?.MutationReceipt is { } receipt
                && MutationReceiptEvaluator.Evaluate(receipt with { ClaimedSuccess = true }, receipt.Verification.Evidence)
                    .Verification.State == VerificationState.VerifiedIdempotent)
                return;

            // Reached only when some checkpoint exists, none gained a feature and the step did not
            // read back as changing nothing: the step changed geometry in place.
            RunCheckpointRegistry.RecordNonRevertibleChange(detail + " (in-place edit)");
        }
        catch
        {
            // Safety bookkeeping must never turn a good build into a failure.
        }
    }

    /// <summary>
    /// Labels a failed operation's envelope with what was just rolled back, so the agent
    /// is not fed a half-built body as though it were a starting point.
    /// </summary>
    private static string AnnotateAutoRevert(string resultJson, IReadOnlyList<string> reverted)
    {
        try
        {
            if (JsonNode.Parse(resultJson) is not JsonObject obj)
                return resultJson;

            var arr = new JsonArray();

            foreach (var name in reverted)
                arr.Add(name);

            obj["autoReverted"] = arr;

            // For example, two reverted features named A and B give "Auto-reverted 2 partial
            // feature(s) [A, B]...".
            var note = $"Auto-reverted {reverted.Count} partial feature(s) [{string.Join(", ", reverted)}] from this failed step "
                + "so nothing stacks. Fix the inputs and re-create the feature — do NOT draw on top of the removed geometry.";

            var existing = obj["userFacingMessage"]?.GetValue<string>();
            // The note is appended to any existing message, so the tool's own explanation comes
            // first.
            obj["userFacingMessage"] = string.IsNullOrEmpty(existing) ? note : $"{existing} {note}";

            return obj.ToJsonString();
        }
        catch
        {
            return resultJson;
        }
    }
}
