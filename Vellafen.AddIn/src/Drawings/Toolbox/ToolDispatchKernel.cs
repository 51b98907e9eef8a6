using System.Diagnostics;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Execution.Journal;
using Vellafen.Drawings.Execution.Toolbox;
using Vellafen.Drawings.Contracts;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.Drawings.Toolbox;


/// <summary>
/// Runs each registered tool on the sanctioned SolidWorks worker against the live host: checks the drawing 
/// guard, puts a drawing lent for selection back before anything else reads it, writes through the persistent 
/// <see cref="DrawingEditExecutor"/> (the <see cref="DrawingWriter"/> behind it is shared for snapshots), and 
/// lands every answer in the operation journal.
/// </summary>
public sealed class ToolDispatchKernel
{
    public const string HostGoneMessage =
        "SolidWorks is no longer running, so nothing was dispatched and the operation journal is unchanged";


    private readonly ISolidWorksThreadDispatcher _dispatcher;
    private readonly DrawingToolRegistry _registry;
    private readonly DrawingEditExecutor _executor;
    private readonly Func<ISldWorks> _swApp;
    private readonly Func<DateTimeOffset> _clock;
    private readonly PickPutBack _putBack;

    /// <param name="swApp">The host as of right now ( e.g. <c>() => ( ISldWorks ) Marshal.GetActiveObject ( "" )</c>): never a cached instance.</param>
    public ToolDispatchKernel ( ISolidWorksThreadDispatcher dispatcher, DrawingToolRegistry registry,
        Func<ISldWorks> swApp, Func<DateTimeOffset> clock, DrawingWriter writer, AgentDrawingUndo? undo = null )
    {
        _dispatcher = dispatcher ?? throw new ArgumentNullException ( nameof ( dispatcher ) );
        _registry = registry ?? throw new ArgumentNullException ( nameof ( registry ) );
        Writer = writer ?? throw new ArgumentNullException ( nameof ( writer ) );
        // The executor is built once per kernel and shares the writer with the snapshot store, so
        // edits and snapshots write through the same records.
        _executor = new DrawingEditExecutor ( registry, writer, undo );
        _swApp = swApp ?? throw new ArgumentNullException ( nameof ( swApp ) );
        _clock = clock ?? throw new ArgumentNullException ( nameof ( clock ) );

        // The snapshot store is created before the put-back helper, which needs the store to
        // restore a drawing that was lent for selection.
        Snapshots = new DrawingSnapshotStore ( writer.Records, clock );
        _putBack = new PickPutBack ( writer, Snapshots );
    }

    public DrawingWriter Writer { get; }

    /// <summary>The snapshot ledger: lesser authority than a drawing edit (see <see cref="DrawingSnapshotStore"/>).</summary>
    public DrawingSnapshotStore Snapshots { get; }

    /// <summary>
    /// Runs one drawing edit as a turn's tool call lands ( the kernel never inspects the request itself ).<br/>
    /// Every failure, stall and drawing-guard refusal is a <see cref="ToolStatus"/> receipt and one journal 
    /// entry. The only exception that escapes is a stop while the call is still parked 
    /// (<see cref="Vellafen.FeatureEngine.Context.SolidWorksStopException"/>, unwinding a retired turn in silence), 
    /// so it cannot be mistaken for a finished step.<br/>
    /// A receipt returned after a stop simply never reaches the chat, which is stopped by then.
    /// </summary>
    public ToolReceipt Apply ( string drawingPath, DrawingEditRequest request, IReadOnlyList<KeepOutZone>? keepOuts,
        DrawingRun run, EditConventions? conventions = null )
    {
        if ( request is null )
            throw new ArgumentNullException ( nameof ( request ) );
        if ( run is null )
            throw new ArgumentNullException ( nameof ( run ) );

        ToolReceipt receipt;

        try
        {
            receipt = Dispatch ( request.Tool, BudgetFor ( request.Tool ), () =>
                Edit ( drawingPath, request, keepOuts, conventions, run.Guard ) );
        }
        catch ( Exception ex ) when ( ComConnectionLost.Describes ( ex ) )
        {
            return HostGone ( request.Tool, ex );
        }

        // The journal only sees requests that were actually dispatched. A lost host returns
        // earlier and leaves the journal unchanged, as HostGoneMessage says.
        return Journaled ( receipt, run.Journal.Record ( request, receipt, _clock () ) );
    }

    /// <summary>
    /// Copies the live drawing to a scratch file and leaves it memorized, for a later rollback point.<br/>
    /// An honest refusal while it is open for editing (never a save behind the designer's back).
    /// </summary>
    public ToolReceipt Snapshot ( string drawingPath, DrawingRun run )
    {
        if ( run is null )
            throw new ArgumentNullException ( nameof ( run ) );


        var target = Snapshots.NextCopy ();
        var receipt = Copied ( drawingPath, target, run );

        // A failed, refused or hung copy leaves no usable rollback point, so its scratch name is
        // dropped from the ledger rather than offered later.
        if ( receipt.Status is not ToolStatus.Done )
            Snapshots.Discard ( target );

        return receipt;
    }

    /// <summary>Forgets a memorized snapshot once the designer no longer wants it offered.</summary>
    public void Discard ( string snapshot )
        => Snapshots.Discard ( snapshot );


    private ToolReceipt Copied ( string drawingPath, string target, DrawingRun run )
    {
        ToolReceipt receipt;

        try
        {
            // A snapshot gets a fixed 60 s budget, which is independent of any tool's registered
            // BudgetMs.
            receipt = Dispatch ( "snapshot", TimeSpan.FromMilliseconds ( 60_000 ), () =>
                TakeSnapshot ( drawingPath, target, run.Guard ) );
        }
        catch ( Exception ex ) when ( ComConnectionLost.Describes ( ex ) )
        {
            return HostGone ( "snapshot", ex );
        }

        // Lands even on a failed copy ( its Detail names the refusal )
        return Journaled ( receipt, run.Journal.Mark ( receipt, _clock () ) );
    }


    private ToolReceipt Dispatch ( string op, TimeSpan budget, Func<ToolReceipt> work )
    {
        try
        {
            return DrawingHostCall.RunWithin ( _dispatcher, op, budget, work,
                notStarted: unanswered => ToolReceipt.Refused ( $"RC-COM-HUNG: {unanswered}", 0 ),
                abandoned: hung => ToolReceipt.Hung ( hung, ( long ) budget.TotalMilliseconds ) );
        }
        // A stop while parked bubbles out: it unwinds the retired turn in silence
        catch ( Exception ex ) when ( !ComConnectionLost.Describes ( ex ) && ex is not FeatureEngine.Context.SolidWorksStopException )
        {
            // A crashing tool must not take host or add-in down: a failed receipt, never a crashed turn
            return ToolReceipt.Failed ( $"{op} failed: {ex.GetType ()?.Name}: {ex.Message}", 0 );
        }
    }


    /// <summary>
    /// Work for the dispatcher worker: guard, live host, the edit itself. Knows nothing of the worker's thread or 
    /// its hung-state, so a stall or the host going away surface above as the matching receipt.<br/>
    /// A drawing lent to the editor for selection is put back inside the same operation, before anything else touches it.
    /// </summary>
    private ToolReceipt Edit ( string drawingPath, DrawingEditRequest request, IReadOnlyList<KeepOutZone>? keepOuts,
        EditConventions? conventions, DocumentGuard guard )
    {
        var swApp = LiveHost ();
        // The guard runs before anything is opened or written. A refusal keeps the guard's
        // warnings but never reaches the executor.
        var verdict = guard.Check ( swApp, drawingPath );

        if ( verdict.Refusal is { } refusal )
            return ToolReceipt.Refused ( refusal ).WithWarnings ( verdict.Warnings );


        return Run ( swApp, drawingPath, request, () => _executor.Run ( swApp, drawingPath, request, keepOuts, conventions ) )
            .WithWarnings ( verdict.Warnings );
    }

    /// <summary>Runs a drawing gesture: lending a drawing for selection gets it put back, one that writes does not.</summary>
    private ToolReceipt Run ( ISldWorks swApp, string drawingPath, DrawingEditRequest request, Func<ToolReceipt> run )
    {
        // Only a tool whose spec says it may be taken as a pick gets wrapped for put-back. An
        // unregistered tool resolves to null and runs as a writing gesture.
        if ( _registry.Resolve ( request.Tool )?.Spec.MayBeTakenAsAPick == true )
            return _putBack.Around ( swApp, drawingPath, request.Tool, run );


        var receipt = run ();

        // A poisoned receipt from a writing gesture has no rollback point behind it, so it becomes
        // an exception rather than a receipt.
        if ( !receipt.Poisoned )
            return receipt;


        // Without a memorized rollback point there is nothing to put back: say so rather than leave the drawing 
        // holding an unknown selection behind a lost call
        var note = $"{receipt.Message}. No copy was taken before {request.Tool}, so " +
            $"'{Path.GetFileName ( drawingPath )}' cannot be put back: close it without saving before anything else reads it";

        throw new PickNotPutBackException ( note );
    }

    /// <summary>The snapshot work for the dispatcher worker (the same guard as an edit: the drawing must not be open for editing).</summary>
    private ToolReceipt TakeSnapshot ( string drawingPath, string target, DocumentGuard guard )
    {
        var swApp = LiveHost ();
        var verdict = guard.Check ( swApp, drawingPath );

        if ( verdict.Refusal is { } refusal )
            return ToolReceipt.Refused ( refusal ).WithWarnings ( verdict.Warnings );


        var model = OpenDocument.At ( swApp, drawingPath );

        // A drawing that is not open cannot be copied, so this is reported as a failure rather
        // than opening the drawing behind the designer's back.
        if ( model is null )
            return ToolReceipt.Failed ( $"drawing '{drawingPath}' is not open in SolidWorks, so there is nothing to copy" ).WithWarnings ( verdict.Warnings );


        // Only the write itself is timed. The guard and document lookup are excluded from the
        // elapsed milliseconds.
        var stopwatch = Stopwatch.StartNew ();
        var written = Writer.Snapshot ( model, DrawingWriteTarget.Scratch.In ( Writer.Records, target ) );

        return written.ToReceipt ( stopwatch.ElapsedMilliseconds ).WithWarnings ( verdict.Warnings );
    }


    /// <summary>The live host, proven answering before the edit decides anything ( a host that went away since the turn started must not silently orphan the edit).</summary>
    private ISldWorks LiveHost ()
    {
        var swApp = _swApp ();
        // Asking the host for its revision makes a host that has gone away fail here, as a lost
        // connection, before the guard or the edit reads anything.
        swApp.RevisionNumber ();
        return swApp;
    }

    private TimeSpan BudgetFor ( string tool )
        => TimeSpan.FromMilliseconds ( _registry.Resolve ( tool )?.Spec.BudgetMs ?? 20_000 );


    private static ToolReceipt Journaled ( ToolReceipt receipt, OpJournalWrite write )
    {
        // Journal notices and write failures ride along on the receipt as warnings, so the edit's
        // own status is never changed by journaling.
        var warnings = new List<string> ();

        if ( write.Notice is { } notice )
            warnings.Add ( notice );

        if ( write.Failure is { } failure )
            warnings.Add ( failure );

        // When there is nothing to add, the receipt is returned untouched instead of being copied
        // with an empty warning list.
        return warnings.Count == 0 ? receipt : receipt.WithWarnings ( warnings );
    }

    private static ToolReceipt HostGone ( string op, Exception exc )
    {
        Logger.Error ( $"[DrawingKernel] {op}: SolidWorks COM connection lost (0x{exc.HResult:X8}): {exc.Message}" );
        return ToolReceipt.Failed ( $"{op} was not run: {HostGoneMessage}" );
    }
}
