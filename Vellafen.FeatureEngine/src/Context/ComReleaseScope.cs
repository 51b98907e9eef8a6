using System.Runtime.InteropServices;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Releases every COM object a scope acquired when it ends, rather than
/// leaving the wrappers to their finalizers.
///
/// Nesting joins the outer scope: one release per top-level pass, however
/// the passes layer.
/// </summary>
public sealed class ComReleaseScope : IDisposable
{
    // One active scope per thread.
    [ThreadStatic]
    private static ComReleaseScope? _active;

    // The lifetime new scopes on this thread release through, when redirected.
    [ThreadStatic]
    private static IComLifetime? _lifetimeOnThisThread;

    private readonly IComLifetime _lifetime;
    private readonly List<object> _acquired = [];

    // A scope must end on the thread it began on.
    private readonly int _threadId = Environment.CurrentManagedThreadId;

    private ComReleaseScope(IComLifetime lifetime) => _lifetime = lifetime;

    /// <summary>
    /// When a scope is already active, the nested call gets a do-nothing handle, so only the
    /// outermost Dispose releases anything.
    /// </summary>
    public static IDisposable Begin()
        => _active is null ? Open() : JoinedPass.Instance;

    private static ComReleaseScope Open()
        => _active = new ComReleaseScope(
            _lifetimeOnThisThread ?? RuntimeCallableWrappers.Instance);

    /// <summary>
    /// Redirects this thread's releases through <paramref name="lifetime"/>
    /// and restores the previous route when the returned scope's
    /// <see cref="IDisposable.Dispose"/> runs.
    /// </summary>
    internal static IDisposable ReleasingThrough(IComLifetime lifetime)
    {
        var previous = _lifetimeOnThisThread;
        // The previous route is read before this assignment, so restores unwind in order when
        // these calls are nested.
        _lifetimeOnThisThread = lifetime ?? throw new ArgumentNullException(nameof(lifetime));
        return new LifetimeRestore(previous);
    }

    private sealed class LifetimeRestore(IComLifetime? previous) : IDisposable
    {
        public void Dispose() => _lifetimeOnThisThread = previous;
    }

    private sealed class JoinedPass : IDisposable
    {
        public static readonly JoinedPass Instance = new();
        public void Dispose() { }
    }

    /// <summary>
    /// The lifetime every thread falls back to when no scope has redirected
    /// its releases: owns COM objects and releases them through
    /// <see cref="Marshal.ReleaseComObject"/>.
    /// </summary>
    private sealed class RuntimeCallableWrappers : IComLifetime
    {
        public static readonly RuntimeCallableWrappers Instance = new();
        public bool Owns(object candidate) => Marshal.IsComObject(candidate);
        public void Release(object owned) => Marshal.ReleaseComObject(owned);
    }

    /// <summary>
    /// Runs <paramref name="acquire"/> and hands its result back to the
    /// caller. Inside an open scope the result stays with that scope; with
    /// none open, a scope of its own releases everything else acquired while
    /// the result itself is taken off the ledger. An array takes its elements
    /// off with it.
    /// </summary>
    public static T? HandOut<T>(Func<T?> acquire) where T : class
    {
        ArgumentNullException.ThrowIfNull(acquire);
        // Inside an open scope the result stays registered and is released with that scope, so the
        // caller must not use it after the scope ends.
        if (_active is not null)
            return acquire();
        using var scope = Open();
        var result = acquire();
        // Only the result is taken off the list; every other object acquired inside acquire is
        // released when this temporary scope is disposed.
        scope.Unregister(result);
        return result;
    }

    /// <summary>
    /// Registers <paramref name="acquired"/> for release when the open scope
    /// on this thread ends, and hands it back so an acquisition can wrap in
    /// place. A null argument and objects the lifetime does not own are left
    /// alone; with no open scope nothing is registered.
    /// </summary>
    public static T Own<T>(T acquired) where T : class
    {
        // With no active scope nothing is registered, and the caller keeps responsibility for the
        // object's lifetime.
        _active?.Register(acquired!);
        return acquired;
    }

    public void Dispose()
    {
        // The check runs before anything else, so a Dispose from the wrong thread throws even for
        // a scope that is already inactive.
        if (Environment.CurrentManagedThreadId != _threadId)
            throw new InvalidOperationException(
                "A COM release scope ended on a different thread from the one it began on; " +
                "its wrappers belong to that thread's apartment.");

        // Only the active scope releases.
        if (!ReferenceEquals(_active, this)) return;

        // The active slot is cleared before releasing, so a Release that throws cannot leave this
        // ended scope marked as active.
        _active = null;

        // Most recently acquired first.
        for (var i = _acquired.Count - 1; i >= 0; i--)
            _lifetime.Release(_acquired[i]);
        _acquired.Clear();
    }

    private void Unregister(object? handedOut)
    {
        // Arrays of reference types are unregistered element by element, matching how Register
        // recorded them; value-type arrays were never recorded.
        if (handedOut is Array { } array && array.GetType().GetElementType() is { IsValueType: false })
        {
            foreach (var element in array)
                Unregister(element);
            return;
        }
        // Objects are matched by reference, and only the latest entry is removed, so an object
        // registered twice is still released once.
        var index = _acquired.FindLastIndex(acquired => acquired == handedOut);
        if (index >= 0)
            _acquired.RemoveAt(index);
    }

    private void Register(object? acquired)
    {
        if (acquired is null) return;
        if (acquired is Array { } array && array.GetType().GetElementType() is { IsValueType: false })
        {
            foreach (var element in array)
                Register(element);
            return;
        }
        // Objects the lifetime does not own, such as managed objects when releasing through the
        // runtime wrappers, are never recorded.
        if (_lifetime.Owns(acquired!))
            _acquired.Add(acquired!);
    }
}
