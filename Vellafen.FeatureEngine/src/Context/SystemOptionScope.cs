using System.Runtime.CompilerServices;

using Vellafen.FeatureEngine.Base;

using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Vellafen.FeatureEngine.Platform;

namespace Vellafen.FeatureEngine.Context;

/// <summary>A set of SolidWorks system options this server takes for the life of one <c>CreateModel</c> call, and puts back exactly as they were, whatever happens in between.</summary>
/// <remarks>
/// SolidWorks holds these switches per application rather than per document, and they outlive our connection, so a call that set
/// one and then stopped without putting it back would leave it changed for the user.
/// </remarks>
public sealed class SystemOptionScope : IDisposable
{
  /// <summary>Held for every change to a ledger in the process: SolidWorks has one set of these switches however many calls we run.</summary>
  private static readonly object Gate = new();

  /// <summary>An <see cref="ISldWorks"/> can be wrapped afresh by each caller, so the ledger is reached through the object itself and looked up by reference, never by hash.</summary>
  /// <remarks>Held weakly, and always touched under <see cref="Gate"/>.</remarks>
  private static readonly ConditionalWeakTable<ISldWorks, Ledger> Ledgers = new();

  /// <summary>The application this scope holds, kept so that a release that leaves faults can report them to <see cref="SessionLeftovers"/>.</summary>
  private readonly ISldWorks _app;

  /// <summary>The options this process holds on the application across calls, and who holds them.</summary>
  /// <remarks>
  /// Its entries are keyed by option name, because SolidWorks has one of each switch however many models a call builds. A previous
  /// call's hold keeps the entry, so the next enlists on it, and the last one out puts it back.
  /// </remarks>
  private readonly Ledger _ledger;

  /// <summary>
  /// Every hold this scope has enlisted, in the order taken; Release walks it backwards so the last
  /// change is the first undone.
  /// </summary>
  private readonly List<Enlisted> _enlisted = new();
  /// <summary>
  /// Makes Release run its work at most once, so a second Dispose neither unwinds holds again nor
  /// reports the same faults twice.
  /// </summary>
  private bool _released;

  private SystemOptionScope(ISldWorks app, Ledger ledger)
  {
    _app = app;
    _ledger = ledger;
  }

  /// <summary>Takes every switch in <paramref name="writes"/>, or none of them.</summary>
  /// <remarks>
  /// A switch found already sitting at the wanted value is not taken: the call enlists on the hold another call has on it, if any,
  /// so its own release cannot hand the switch back while that other call is still running.
  /// </remarks>
  public static SystemOptionScope? TryHold(ISldWorks app, out IReadOnlyList<SystemOptionFault> refused, params SystemOptionWrite[] writes)
  {
    ArgumentNullException.ThrowIfNull(writes);

    // A missing application refuses every write with its own fault, so the caller sees each name
    // it asked for rather than a single null error.
    if (app is null)
    {
      refused = writes.Select(write => new SystemOptionFault(write.Name.Key, null, NoApplication)).ToList();
      return null;
    }

    Ledger ledger = LedgerOf(app);
    SystemOptionScope scope = new(app, ledger);
    // Settling before anything is taken puts back any switch a previous call's last holder failed
    // to restore, so this call does not enlist on a stale value.
    Settle(ledger);

    List<SystemOptionFault> faults = new();
    foreach (SystemOptionWrite write in writes)
      scope.Take(write, faults);

    refused = faults;

    // All or nothing: with any fault, Dispose unwinds the switches already taken before null is
    // returned, so no partial set stays applied.
    if (faults.Count == 0)
      return scope;

    scope.Dispose();
    return null;
  }

  /// <summary>Sets the options and hands the new values back to their setters, to put back by hand later.</summary>
  public static SystemOptionRelease PutTo(ISldWorks app, params SystemOptionWrite[] writes)
  {
    ArgumentNullException.ThrowIfNull(app);
    ArgumentNullException.ThrowIfNull(writes);

    List<string> withdrawn = new();
    List<SystemOptionFault> faults = new();

    foreach (SystemOptionWrite write in writes)
    {
      SystemOptionTurn? turn = Begin(write, app, faults);
      // A switch already at the wanted value was not changed here, so it is neither set nor
      // counted as withdrawn.
      if (turn is null || turn.AlreadyWanted)
        continue;

      if (Applied(write, turn, "did not read back as put back", "could not be put back") is { } unset)
        faults.Add(unset);
      else
        withdrawn.Add(write.Name.Key);
    }

    return new SystemOptionRelease(withdrawn, faults);
  }

  /// <summary>Puts back every switch the process still holds on this application, whoever holds it.</summary>
  /// <remarks>Moves the ledger's epoch on, so the holds it settled for are not handed back a second time; a switch that could not be put back stays in the ledger.</remarks>
  public static SystemOptionRelease ReleaseEverythingStillHeld(ISldWorks app)
  {
    ArgumentNullException.ThrowIfNull(app);

    Ledger ledger = LedgerOf(app);
    List<Entry> entries;

    // The copy, clear and epoch bump happen under one lock, so a scope unwinding at the same time
    // either sees its entry or sees the new epoch, never a half state.
    lock (Gate)
    {
      entries = ledger.Entries.Values.ToList();
      ledger.Entries.Clear();
      ledger.Epoch++;
    }

    List<string> withdrawn = new();
    List<SystemOptionFault> faults = new();

    foreach (Entry entry in entries)
    {
      PutBackOutcome outcome = PutBack(entry.Name, entry.PutBackOriginal);
      if (outcome.Fault is { } fault)
        faults.Add(fault);
      else
        withdrawn.Add(entry.Name.Key);

      // An entry whose putter failed without the host being gone goes back into the ledger with no
      // holders, so the next Settle tries it again; TryAdd leaves alone any entry a new call made
      // meanwhile.
      if (!outcome.Settled)
        lock (Gate)
          ledger.Entries.TryAdd(entry.Name.Key, new Entry(entry.Name, entry.PutBackOriginal));
    }

    return new SystemOptionRelease(withdrawn, faults);
  }

  /// <summary>Hands back every switch a scope holds, in reverse order (the last changes are the first ones restored).</summary>
  public IReadOnlyList<SystemOptionFault> Release()
  {
    if (_released)
      return Array.Empty<SystemOptionFault>();

    _released = true;

    List<SystemOptionFault> faults = new();
    for (int i = _enlisted.Count - 1; i >= 0; i--)
      if (Unwind(_enlisted[i]).Fault is { } fault)
        faults.Add(fault);
    // Settling after the unwind retries any idle entry whose put-back failed earlier, not only the
    // ones this scope held.
    Settle(_ledger);
    return faults;
  }

  public void Dispose()
  {
    IReadOnlyList<SystemOptionFault>? faults = Release();
    if (faults is not { Count: > 0 })
      return;

    // Only faults left after unwinding are reported; a clean release reports nothing.
    SessionLeftovers.Report(_app, faults.Select(fault => fault.ToString()));
  }

  /// <summary>Registers one name as this scope's, taking it the first time the process needs it.</summary>
  private void Take(SystemOptionWrite write, List<SystemOptionFault> faults)
  {
    SystemOptionTurn? turn = Begin(write, _app, faults);
    if (turn is null)
      return;

    if (turn.AlreadyWanted)
    {
      // Nothing is set here, so this scope only joins a hold another call already has on the switch.
      SystemOptionScope.Enlisted? shared = EnlistIfStuck(_ledger, write.Name, turn.PutBack);
      // Null when no call in this process holds the switch: the value was found as it was and is
      // not this process's to put back.
      if (shared is not null)
        _enlisted.Add(shared);
      return;
    }

    // Enlisting comes before applying, so a switch whose set throws is still put back when the
    // scope is disposed.
    _enlisted.Add(Enlist(_ledger, write.Name, turn.PutBack));

    if (Applied(write, turn, "did not read back as set", "could not be set") is { } missed)
      faults.Add(missed);
  }

  /// <summary>Reads where a switch stands now, turning a host that will not say into a fault rather than a crash.</summary>
  private static SystemOptionTurn? Begin(SystemOptionWrite write, ISldWorks app, List<SystemOptionFault> faults)
  {
    try
    {
      return write.Begin(app);
    }
    catch (Exception ex)
    {
      faults.Add(new SystemOptionFault(write.Name.Key, write.Name.Reader, "could not be read (" + ex.Message + ")"));
      return null;
    }
  }

  /// <summary>Applies a turn and reads it back, turning a host that throws or refuses into a fault.</summary>
  private static SystemOptionFault? Applied(SystemOptionWrite write, SystemOptionTurn turn, string ignored, string refused)
  {
    try
    {
      return turn.Apply() ? null : new SystemOptionFault(write.Name.Key, write.Name.Writer, ignored);
    }
    catch (Exception ex)
    {
      return new SystemOptionFault(write.Name.Key, write.Name.Writer, refused + " (" + ex.Message + ")");
    }
  }

  /// <summary>Enlists on an entry that some call holds, without starting one.</summary>
  /// <remarks>Nothing is recorded when no one holds the name: what was found then was not this process's to undo.</remarks>
  private static Enlisted? EnlistIfStuck(Ledger ledger, SystemOptionName name, Func<bool> putBack)
  {
    lock (Gate)
    {
      if (!ledger.Entries.TryGetValue(name.Key, out Entry? entry))
        return null;

      entry.Holders++;
      return new Enlisted(ledger, entry, putBack, ledger.Epoch);
    }
  }

  /// <summary>Takes a hold on the process-wide entry for a name, creating it with its putter first time through.</summary>
  private static Enlisted Enlist(Ledger ledger, SystemOptionName name, Func<bool> putBack)
  {
    lock (Gate)
    {
      if (!ledger.Entries.TryGetValue(name.Key, out Entry? entry))
        ledger.Entries[name.Key] = entry = new Entry(name, putBack);

      entry.Holders++;
      return new Enlisted(ledger, entry, putBack, ledger.Epoch);
    }
  }

  /// <summary>Withdraws one enlistment, putting the switch back once when it is the last one out.</summary>
  private static PutBackOutcome Unwind(Enlisted enlisted)
  {
    Func<bool> put;
    bool settled;

    lock (Gate)
    {
      // A hold from before ReleaseEverythingStillHeld, or on an entry since replaced, has been
      // settled already; it returns Done without touching the switch or the count.
      if (enlisted.Epoch != enlisted.Ledger.Epoch
          || !enlisted.Ledger.Entries.TryGetValue(enlisted.Entry.Name.Key, out Entry? current) || !ReferenceEquals(current, enlisted.Entry))
        return PutBackOutcome.Done;

      current.Holders--;

      settled = current.Holders == 0;
      // Only the last holder restores the original captured by the first holder. The first holder
      // leaving early leaves the switch as it is for the holders still running; any other earlier
      // leaver replays its own putter, returning the switch to what it found.
      if (!settled && ReferenceEquals(enlisted.PutBack, current.PutBackOriginal))
        return PutBackOutcome.Done;

      put = settled ? current.PutBackOriginal : enlisted.PutBack;
    }

    PutBackOutcome outcome = PutBack(enlisted.Entry.Name, put);
    // An entry whose last put-back failed stays in the ledger with zero holders, so Settle retries
    // it later.
    if (settled && outcome.Settled)
      Forget(enlisted.Ledger, enlisted.Entry);

    return outcome;
  }

  /// <summary>Puts back every entry this ledger holds that no scope still needs.</summary>
  /// <remarks>Run when a scope is taken and when one is released, so a switch whose last holder could not put it back goes back then rather than staying wrong for the connection's whole life.</remarks>
  private static void Settle(Ledger ledger)
  {
    List<Entry> idle;
    lock (Gate)
      idle = ledger.Entries.Values.Where(entry => entry.Holders == 0).ToList();

    foreach (Entry entry in idle)
      if (PutBack(entry.Name, entry.PutBackOriginal).Settled)
        Forget(ledger, entry);
  }

  private static void Forget(Ledger ledger, Entry entry)
  {
    lock (Gate)
      if (ledger.Entries.TryGetValue(entry.Name.Key, out Entry? current) && ReferenceEquals(current, entry) && current.Holders == 0)
        ledger.Entries.Remove(entry.Name.Key);
  }

  /// <summary>Calls a switch's putter, turning a host that will not say into a fault.</summary>
  private static PutBackOutcome PutBack(SystemOptionName name, Func<bool> putBack)
  {
    try
    {
      return putBack()
        ? PutBackOutcome.Done
        : new PutBackOutcome(new SystemOptionFault(name.Key, name.Writer, "did not read back as put back"), Settled: false);
    }
    catch (Exception ex) when (ComConnectionLost.MeansTheObjectIsGone(ex))
    {
      // When COM reports the object is gone, the fault is still reported but counted as settled,
      // since retrying can never succeed and the entry would otherwise stay forever.
      return new PutBackOutcome(new SystemOptionFault(name.Key, name.Writer, "was not put back because what holds it is gone (" + ex.Message + ")"), Settled: true);
    }
    catch (Exception ex)
    {
      return new PutBackOutcome(new SystemOptionFault(name.Key, name.Writer, "could not be put back (" + ex.Message + ")"), Settled: false);
    }
  }

  /// <summary>What handing a switch back came to.</summary>
  private sealed record PutBackOutcome(SystemOptionFault? Fault, bool Settled)
  {
    /// <summary>A switch putting back done cleanly.</summary>
    public static readonly PutBackOutcome Done = new((SystemOptionFault?)null, true);
  }

  private static Ledger LedgerOf(ISldWorks app)
  {
    lock (Gate)
      return Ledgers.GetValue(app, _ => new Ledger());
  }

  /// <summary>One application's switches a process holds on its behalf, and how many calls hold each open.</summary>
  private sealed class Ledger
  {
    /// <summary>
    /// Raised only by ReleaseEverythingStillHeld; holds stamped with an older value are ignored on
    /// unwind.
    /// </summary>
    public int Epoch { get; set; }
    public Dictionary<string, Entry> Entries { get; } = new(StringComparer.Ordinal);
  }

  /// <summary>One switch and its current hold count, a scope being one hold and the putter the one captured by the first holder.</summary>
  private sealed class Entry
  {
    public Entry(SystemOptionName name, Func<bool> putBackOriginal)
    {
      Name = name;
      PutBackOriginal = putBackOriginal;
    }

    public SystemOptionName Name { get; }
    public Func<bool> PutBackOriginal { get; }
    public int Holders { get; set; }
  }

  /// <summary>A scope's one hold on one entry, captured at enlistment.</summary>
  /// <param name="Epoch">The ledger's epoch at enlistment: <see cref="ReleaseEverythingStillHeld"/> empties the ledger and moves the epoch on, so a hold it has already settled for is told apart and not put back again.</param>
  private sealed record Enlisted(Ledger Ledger, Entry Entry, Func<bool> PutBack, int Epoch);

  private const string NoApplication = "was not set: no SolidWorks application was given to set it on";
}
