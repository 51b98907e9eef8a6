namespace Vellafen.AddIn.Utils;

/// <summary>How an earlier session ended.</summary>
public enum SessionExitKind
{
    EndedClean,
    HostExitedWithoutUnload,
    HostTerminated,
    HostCrashed,
}
