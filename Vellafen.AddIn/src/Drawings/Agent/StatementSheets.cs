using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Execution.Toolbox;
using Vellafen.Drawings.Execution.Toolbox.Verification;

namespace Vellafen.AddIn.Core.Drawings.Agent;

/// Remembers each op's own statement, measured just before the request is passed on, keyed by
/// the request as it was made, so the answer for that op can be entered with the statement it
/// went ahead on.
internal sealed class StatementSheets : IProgramHost
{
  private readonly IProgramHost _inner;
  private readonly System.Func<StatementSheet?> _measure;
  private readonly StatementSheet? _asRead;
  private readonly System.Threading.CancellationToken _stopped;

  /// Keyed by the request object ITSELF, not by its content.
  private readonly System.Collections.Generic.Dictionary<DrawingEditRequest, StatementSheet?> _measured =
    new(System.Collections.Generic.ReferenceEqualityComparer.Instance);

  /// Once `stopped` is cancelled, no further request is passed on.
  public StatementSheets(
    IProgramHost inner,
    System.Func<StatementSheet?> measure,
    StatementSheet? asRead,
    System.Threading.CancellationToken stopped)
  {
    // Only inner and measure are required; a null asRead just means Of can return null for a
    // dispatched request whose measure gave none.
    _inner = inner ?? throw new System.ArgumentNullException(nameof(inner));
    _measure = measure ?? throw new System.ArgumentNullException(nameof(measure));
    _asRead = asRead;
    _stopped = stopped;
  }

  /// The statement measured for this request, or the one as read when the measure gave none.
  /// Null when this request was never dispatched.
  public StatementSheet? Of(DrawingEditRequest request)
  {
    // A request absent from the map was never dispatched and gets null; one that was dispatched
    // but measured nothing falls back to the statement as read.
    return !_measured.TryGetValue(request, out var mine) ? null
      : mine ?? _asRead;
  }

  public ToolReceipt Dispatch(DrawingEditRequest request)
  {
    // A write that has not yet begun, and already cannot stand — the user has said stop.
    if (_stopped.IsCancellationRequested) {
      // Refused before any measure is taken, so a stopped request never enters the map and Of
      // still reports it as not dispatched.
      return ToolReceipt.Refused("RC-STOPPED: the user stopped the turn before this op ran");
    }

    // Remembered BEFORE it runs: whichever outcome it buys, THIS is its version's statement.
    _measured[request] = _measure();
    // The measure is stored even if the inner dispatch throws, so a failed op can still be matched
    // to the statement it went ahead on.
    return DrawingHostCall.Answered(_inner.Dispatch(request));
  }

  public ToolReceipt Snapshot() => _inner.Snapshot();

  public double[] SheetExtentMm() => _inner.SheetExtentMm();

  public DrawingDocumentModel ReadDocument() => _inner.ReadDocument();

  public DrawingSaveResult Save() => _inner.Save();

  public string? Reopen() => _inner.Reopen();
}
