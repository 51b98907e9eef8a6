using Vellafen.AddIn.Utils;

namespace Vellafen.Shared;

/// <summary>
/// Holds work that must not touch SolidWorks before it has settled (finished starting up), and
/// runs it, in the order it was posted, once <see cref="Settle"/> is called on the SolidWorks
/// thread. Work posted after that runs at once on the posting thread.
/// </summary>
public sealed class SolidWorksSettledGate
{
    /// <summary>The gate the add-in's own clock settles.</summary>
    public static SolidWorksSettledGate Shared { get; } = new();

    private readonly object _lock = new();
    private readonly List<SettledWork> _waiting = new();
    private bool _settled;

    public bool IsSettled
    {
        get { lock (_lock) return _settled; }
    }

    /// <summary>
    /// Runs <paramref name="work"/> once SolidWorks has settled; the text it returns is logged
    /// under <paramref name="label"/>.
    /// </summary>
    public SettledWork PostWhenSettled(string label, Func<string> work)
    {
        ArgumentNullException.ThrowIfNull(work);
        var item = new SettledWork(label, work);
        PostWhenSettled(item);
        return item;
    }

    /// <summary>Queues <paramref name="item"/>, or runs it at once when SolidWorks has settled.</summary>
    internal void PostWhenSettled(SettledWork item)
    {
        lock (_lock)
        {
            if (!_settled)
            {
                _waiting.Add(item);
                return;
            }
        }
        item.Run();
    }

    /// <summary>
    /// Marks SolidWorks settled and runs everything that waited. Later calls do nothing.
    /// </summary>
    public void Settle()
    {
        List<SettledWork> due;
        lock (_lock)
        {
            if (_settled) return;
            _settled = true;
            due = new List<SettledWork>(_waiting);
            _waiting.Clear();
        }
        foreach (var item in due) item.Run();
    }

    /// <summary>One piece of posted work.</summary>
    public sealed class SettledWork
    {
        private Func<string>? _work;

        internal SettledWork(string label, Func<string> work)
        {
            Label = label;
            _work = work;
        }

        public string Label { get; }

        /// <summary>Whether the work has run (or is running).</summary>
        public bool HasRun => Volatile.Read(ref _work) is null;

        /// <summary>
        /// Takes the work back; true only when it has not started, and then it never will.
        /// </summary>
        public bool TryWithdraw() => Interlocked.Exchange(ref _work, null) is not null;

        internal void Run()
        {
            var work = Interlocked.Exchange(ref _work, null);
            if (work is null) return;
            try
            {
                Logger.Debug($"[SettledGate] {Label}: {work()}");
            }
            catch (Exception ex)
            {
                Logger.Error($"[SettledGate] {Label} failed", ex);
            }
        }
    }
}
