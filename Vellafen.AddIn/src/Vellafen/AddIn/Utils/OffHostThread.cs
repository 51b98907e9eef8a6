namespace Vellafen.AddIn.Utils;

/// <summary>
/// Runs a slow piece of work off the calling thread until it finishes or a deadline passes,
/// and gives the caller back its own answer if that deadline comes first.
/// </summary>
/// <remarks>
/// The work runs on the thread pool. It is not cancelled when the deadline passes; the
/// caller simply stops waiting for it.
/// </remarks>
public static class OffHostThread
{
    /// <summary>
    /// Waits at most <paramref name="timeout"/> while <paramref name="work"/> runs, and says
    /// whether the work got there in time. A fault in the work counts as having finished in
    /// time.
    /// </summary>
    public static bool Await(Func<Task> work, TimeSpan timeout)
    {
        try
        {
            // Wait rethrows a fault as an AggregateException, so a faulted task lands in the
            // catch. A timeout returns false while the work keeps running.
            return Task.Run(work).Wait(timeout);
        }
        catch (AggregateException)
        {
            return true;
        }
    }

    /// <summary>
    /// Waits at most <paramref name="timeout"/> while <paramref name="work"/> runs, and
    /// returns <c>default</c> when it does not finish in time. A fault is rethrown with its
    /// own stack rather than wrapped.
    /// </summary>
    public static T? Await<T>(Func<Task<T>> work, TimeSpan timeout)
    {
        // The task starts before the try, so the work has already begun even if waiting fails.
        var task = Task.Run(work);

        try
        {
            // On a timeout the result is default, and a value that arrives later is lost. For
            // value types a default answer cannot be told apart from a real one.
            return task.Wait(timeout) ? task.Result : default;
        }
        catch (AggregateException ex)
        {
            ExceptionDispatch(ex);
            return default;
        }
    }

    private static void ExceptionDispatch(AggregateException ex)
    {
        System.Runtime.ExceptionServices.ExceptionDispatchInfo
            .Capture(ex.InnerException ?? ex)
            .Throw();
    }
}
