using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution.Journal;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// Runs an op program to completion inside one open drawing.
///
/// The executor is given an <see cref="IProgramHost"/> - an opened drawing and a way to report
/// where that drawing stands - rather than SolidWorks itself. That keeps the loop free of any
/// global instance.
/// </summary>
public sealed class ProgramExecutor
{
    private readonly IProgramHost _host;
    private readonly DrawingToolRegistry _registry;

    public ProgramExecutor(IProgramHost host, DrawingToolRegistry? registry = null)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        // A null registry falls back to the default set, so callers only pass one to narrow or
        // replace the tools.
        _registry = registry ?? DrawingToolRegistry.Default;
    }

    /// <summary>
    /// Runs every op in the order <see cref="ProgramSchedule" /> proves, saves, and reads the
    /// saved file back.
    /// </summary>
    public ProgramRunReport Execute(IReadOnlyList<Contracts.Program.ProgramOp> ops)
    {
        ArgumentNullException.ThrowIfNull(ops);

        // The hash is taken before running, so it identifies the program as given, whatever the
        // run does to the drawing.
        string opsHash = OpsHash(ops);
        ProgramGroupRun run = Run(ops);
        // Saving happens only after every op has run, including skipped and missed ones, so a
        // partial program still produces a saved file and a verdict.
        return new(opsHash, run.Runs, run.Snapshots, SaveGate());
    }

    /// <summary>
    /// Works off a drawing that is already open - binds the handles into the arguments, gates,
    /// builds, checks - and stops without saving.
    /// </summary>
    public ProgramGroupRun Run(IReadOnlyList<Contracts.Program.ProgramOp> ops)
    {
        ArgumentNullException.ThrowIfNull(ops);

        ProgramScheduleResult schedule = ProgramSchedule.Order(ops);
        ProgramHandles handles = new(ops);
        SheetScaleGate scaleGate = new();
        List<ProgramOpRun> runs = [];
        List<ProgramPhaseSnapshot> snapshots = [];
        // Maps an op id to the reason it produced nothing. Ordinal comparison means ids differing
        // only in case are distinct dependencies.
        Dictionary<string, string> unsatisfied = new(StringComparer.Ordinal);
        string? phase = null;

        // Ops the schedule could not place are recorded first, so anything depending on them is
        // skipped once the ordered loop reaches it.
        foreach (ProgramScheduleFault fault in schedule.Unschedulable)
        {
            runs.Add(Missed(fault.Op, $"{fault.Code}: {fault.Reason}"));
            Remember(unsatisfied, fault.Op, fault.Reason);
        }

        foreach (Contracts.Program.ProgramOp op in schedule.Ordered)
        {
            // A skipped op is itself remembered as unsatisfied, so a failure cascades down a whole
            // dependency chain in schedule order.
            string? blocker = BlockedBy(op, unsatisfied);
            if (blocker is not null)
            {
                runs.Add(Skipped(op, blocker));
                Remember(unsatisfied, op, blocker);
                continue;
            }

            // A snapshot is published on each phase *change*, past the first phase.
            if (op.Phase != phase)
            {
                bool firstPhase = phase is null;
                phase = op.Phase;

                // No snapshot precedes the first phase. For phases A, B, C this records two
                // snapshots, taken as B and C begin, each labelled with the phase about to run.
                if (!firstPhase)
                    snapshots.Add(new(phase, _host.Snapshot()));
            }

            ProgramOpRun run = Dispatch(op, handles, scaleGate);
            runs.Add(run);

            // Only undelivered ops block dependants; an op that ran and merely deviated is not
            // remembered.
            if (!run.Delivered)
                Remember(unsatisfied, op, run.Marker);
        }

        return new(runs, snapshots);
    }

    /// <summary>
    /// Executes one op: resolve its handles, check the kind, dispatch, then verify the receipt
    /// against the geometry this op was expected to produce.
    /// </summary>
    private ProgramOpRun Dispatch(
        Contracts.Program.ProgramOp op,
        ProgramHandles handles,
        SheetScaleGate scaleGate)
    {
        if (_registry.Resolve(op.Tool) is null)
            return Missed(op,
                $"RC-NO-TOOL: '{op.Tool}' is not a registered drawing tool, so the program names an operation this build cannot perform");

        // The scale gate is consulted before handle resolution, so it advances its layout-head
        // state even for an op that later fails on its arguments.
        string? scaleRefusal = scaleGate.Refuse(op);
        if (scaleRefusal is not null)
            return Missed(op, scaleRefusal);

        HandleResolution resolution = handles.Resolve(op.Arguments);
        if (resolution.Refusal is { } refusal)
            return Missed(op, refusal);

        // The null-forgiving access relies on Resolve always returning Json whenever Refusal is
        // null.
        DrawingEditRequestRead read = DrawingEditRequestReader.Read(resolution.Json!, op.Tool, op.Mode);
        DrawingEditRequest? request = read.Request;
        if (request is null)
            return Missed(op, "RC-MISSING-ARGUMENT: the arguments are not a readable object");
        if (read.UnreadableFields.Count > 0)
            return Missed(op, "RC-MISSING-ARGUMENT: " + read.UnreadableFieldsMessage);

        ToolReceipt receipt = _host.Dispatch(request);
        IReadOnlyList<ExpectationVerdict> checks = IncrementalCheck.Against(op, receipt, _host.SheetExtentMm());

        // A verification step that did not run (ToolStatus.Unverified) is not evidence the
        // drawing is wrong when the building step already created something.
        bool unverifiedButBuilt = receipt.Status == ToolStatus.Unverified && receipt.Created.Count > 0;

        // Non-verifiable receipts end here unless something was built; an unverified build goes on
        // so its handle still gets bound below.
        if (!receipt.Verifiable && !unverifiedButBuilt)
            return Fail(ProgramOpState.Missed, $"{receipt.Status.ToString().ToLowerInvariant()}: {receipt.Message}");

        // What this op made is bound for every *later* op - a dimension's arguments name the
        // view a drawing_view created. An unbound handle would let later ops act on whatever
        // SolidWorks happens to call the active view.
        if (!string.IsNullOrEmpty(op.Creates)
            && handles.Bind(op.Creates!, receipt) is { } unbound)
        {
            return Fail(ProgramOpState.Missed, $"RC-UNBOUND-HANDLE: {unbound}");
        }

        // This comes after binding on purpose: an unverified view is still bound for later ops,
        // but the op is reported as Deviated.
        if (unverifiedButBuilt)
            return Fail(ProgramOpState.Deviated,
                $"{ToolStatus.Unverified.ToString().ToLowerInvariant()}: {receipt.Message}");

        // Only the first unmet expectation is reported in the marker; all checks remain on the
        // run.
        ExpectationVerdict? unmet = checks.FirstOrDefault(check => check.Unmet);
        if (unmet is not null)
            return Fail(ProgramOpState.Deviated, $"RC-EXPECTATION-UNMET: {unmet.Evidence}");

        return Fail(ProgramOpState.Satisfied, null);

        // Despite its name, this builds every post-dispatch result, including Satisfied, and
        // carries the receipt and checks that Missed/Skipped omit.
        ProgramOpRun Fail(ProgramOpState state, string? marker) =>
            new(op.Id, op.Tool, op.Phase, op.Optional, state, receipt, checks, marker) { Request = request, Creates = op.Creates };
    }

    /// <summary>
    /// Saves the drawing and checks the saved file. Where the drawing was not saved, or the
    /// saved file reads differently from what was built, the verdict carries the finding.
    /// </summary>
    private ProgramSaveVerdict SaveGate()
    {
        DrawingSaveResult saved = _host.Save();
        // Both Saved and a non-null Path are required; either missing means no file gate runs.
        if (saved is not { Saved: true, Path: { } path })
            return new($"the drawing was not saved ({saved.Reason}), so nothing this run built survives the session");

        string file = Path.GetFileName(path);
        ProgramSaveVerdict verdict = SavedFileGate(file)
            with { Path = path, PassedOver = saved.PassedOver, Replaced = saved.Replaced, Notices = saved.Notices };

        // A build-name fault is surfaced as a finding, but the file stays saved.
        return saved.BuildNameFault is not { } fault
            ? verdict
            : verdict with { Finding = $"{file} was saved, but {fault}{(verdict.Finding is { } was ? $"; {was}" : "")}" };
    }

    /// <summary>
    /// Whether the drawing that is now <em>on disk</em> is the drawing that was checked.
    ///
    /// The document model is read through the handle, the drawing is reopened, and the model
    /// is read again, so what is verified is the saved file itself.
    /// </summary>
    private ProgramSaveVerdict SavedFileGate(string file)
    {
        DrawingDocumentModel? viaHandle = _host.ReadDocument();
        // The model is read through the handle before reopening, because reopening replaces what
        // the handle reads.
        if (_host.Reopen() is { } fault)
            return new($"{file} was saved but {fault}, so what landed on disk is unchecked",
                HashOf(viaHandle), null);

        DrawingDocumentModel? viaDisk = _host.ReadDocument();
        if (viaHandle is null || viaDisk is null)
        {
            // A document model that cannot be read gives no evidence, and must not be allowed to pass.
            string which = viaHandle is null ? "before" : "after";
            return new($"{file} was saved but its document model could not be read {which} the reopen, so the saved file is unchecked",
                HashOf(viaHandle), HashOf(viaDisk));
        }

        DocumentModelMatch match = DocumentModelMatch.Between(viaHandle, viaDisk);

        string handleHash = match.HashBefore;
        string diskHash = match.HashAfter;
        if (match.Same)
            return ProgramSaveVerdict.Matched(diskHash);

        // Differences only in fields the sheet format reads off the clock are not a change to
        // what the run drew. They are reported, not refused.
        if (match.ClockDrift is { } drift)
            return new ProgramSaveVerdict(null, handleHash, diskHash)
            {
                Note = $"the reopened drawing hashes {diskHash}, not the {handleHash} the run built, but every row that " +
                    $"differs is a field the sheet format reads off the clock, so nothing the run drew was lost: {string.Join("; ", drift)}"
            };

        return new($"{file} was saved, but reopened in SolidWorks it reads differently from the sheet that was checked; {match.Differences}",
            handleHash, diskHash);
    }

    private static string? HashOf(DrawingDocumentModel? model) =>
        model is null ? null : DocumentModelHash.Of(model);

    /// <summary>
    /// Names the unmet dependency an op is gated on, if any: the first dependency that is
    /// recorded as unsatisfied.
    /// </summary>
    private static string? BlockedBy(
        Contracts.Program.ProgramOp op,
        IReadOnlyDictionary<string, string> unsatisfied) =>
            op.DependsOn
              .Where(unsatisfied.ContainsKey)
              .Select(id => $"RC-DEPENDENCY-SKIPPED: '{id}' produced nothing this op could address " +
                            $"({unsatisfied[id]})")
              .FirstOrDefault();

    private static void Remember(
        Dictionary<string, string> unsatisfied,
        Contracts.Program.ProgramOp op,
        string reason)
    {
        if (!string.IsNullOrWhiteSpace(op.Id))
            unsatisfied[op.Id] = reason;
    }

    private static ProgramOpRun Missed(Contracts.Program.ProgramOp op, string marker) =>
        new(op.Id, op.Tool, op.Phase, op.Optional, ProgramOpState.Missed, null, [], marker);

    private static ProgramOpRun Skipped(Contracts.Program.ProgramOp op, string marker) =>
        new(op.Id, op.Tool, op.Phase, op.Optional, ProgramOpState.Skipped, null, [], marker);

    private static string OpsHash(IReadOnlyList<Contracts.Program.ProgramOp> ops) =>
        RequestHash.OfJson(ProgramOpsFile.Serialize(ops));

    /// <summary>
    /// Gates where a successful op appears in the order <see cref="ProgramSchedule"/> proved,
    /// not merely which ops appear. <c>set_sheet_scale</c> moves SOLIDWORKS' drawing-sheet
    /// scale, so a re-statement late in a run - after views exist - places every later view
    /// off the paper even though each individual call succeeded.
    ///
    /// <see cref="_pastLayoutHead"/> lets exactly the head op of the layout phase through.
    /// </summary>
    private sealed class SheetScaleGate
    {
        private bool _pastLayoutHead;

        /// <summary>
        /// A refusal for any op that must not be dispatched, else <c>null</c>. Only
        /// <c>set_sheet_scale</c> from the layout phase on is constrained.
        /// </summary>
        public string? Refuse(Contracts.Program.ProgramOp op)
        {
            // Ops in phases ordered before layout are never constrained.
            if (Contracts.Program.ProgramPhases.Order(op.Phase) < Contracts.Program.ProgramPhases.Order("layout"))
                return null;

            // The first op at or past layout passes whatever its tool, and only then do later
            // set_sheet_scale ops get refused.
            if (!_pastLayoutHead)
            {
                _pastLayoutHead = true;
                return null;
            }

            if (!string.Equals(op.Tool, "set_sheet_scale", StringComparison.OrdinalIgnoreCase))
                return null;

            return "RC-SCALE-AFTER-LAYOUT: SOLIDWORKS moves the sheet scale while views are created, so the scale is "
                 + "re-stated once at the head of the layout phase; re-stating it after a view has been laid out pushes "
                 + "the views off the paper";
        }
    }
}
