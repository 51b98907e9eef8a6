using System.Runtime.InteropServices;
using System.Threading;

namespace Vellafen.AddIn.Utils;

/// <summary>
/// Records which thread SolidWorks is called from in this process, and releases COM
/// wrappers on it that nothing uses any more.
/// </summary>
public static class SolidWorksApartment
{
    private const int Unclaimed = 0;

    private static int _claimedThreadId = Unclaimed;

    /// <summary>
    /// The thread that has been claimed, or <c>0</c> when none has been.
    /// </summary>
    public static int ClaimedThreadId => Volatile.Read(ref _claimedThreadId);

    /// <summary>
    /// Marks the calling thread as the one SolidWorks is called from, and turns off eager
    /// cleanup of COM wrappers on it.
    /// </summary>
    public static void Claim()
    {
        // Eager cleanup is turned off so wrappers are released only through ReleaseGarbageWrappers
        // on this thread.
        // Mono has no eager cleanup to turn off and refuses the call (PlatformNotSupportedException).
        try { Thread.CurrentThread.DisableComObjectEagerCleanup(); } catch (PlatformNotSupportedException) { }
        // The later claim simply overwrites the earlier one, so the last thread to claim wins.
        Volatile.Write(ref _claimedThreadId, Environment.CurrentManagedThreadId);
    }

    /// <summary>
    /// Marks the calling thread as the one SolidWorks is called from unless it already
    /// holds that claim, and says whether it claimed it now.
    /// </summary>
    public static bool ClaimIfAnotherThreadDid()
    {
        // Despite the name, this also claims when no thread has claimed yet, because the id 0
        // never matches a managed thread id.
        if (ClaimedThreadId == Environment.CurrentManagedThreadId)
        {
            return false;
        }

        Claim();
        return true;
    }

    /// <summary>
    /// Releases runtime-callable wrappers in the current context that nothing is using any
    /// more, when there are any.
    /// </summary>
    public static void ReleaseGarbageWrappers()
    {
        // This only cleans wrappers in the calling thread's context, so it belongs on the claimed
        // thread.
        if (Marshal.AreComObjectsAvailableForCleanup())
        {
            Marshal.CleanupUnusedObjectsInCurrentContext();
        }
    }
}
