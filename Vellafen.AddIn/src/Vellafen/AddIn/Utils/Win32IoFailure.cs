using System;
using System.IO;

namespace Vellafen.AddIn.Utils;

/// <summary>Which Win32 error an I/O exception carries, read from the low word of its HRESULT.</summary>
internal static class Win32IoFailure
{
    private const int ErrorSharingViolation = 32;
    private const int ErrorLockViolation = 33;
    private const int ErrorHandleDiskFull = 39;
    private const int ErrorDiskFull = 112;

    /// <summary>Another process holds the file open in a way that excludes this access.</summary>
    public static bool IsSharingViolation(Exception exception) =>
        exception is IOException && Win32Code(exception) is ErrorSharingViolation or ErrorLockViolation;

    /// <summary>The volume has no room left.</summary>
    public static bool IsDiskFull(Exception exception) =>
        exception is IOException && Win32Code(exception) is ErrorDiskFull or ErrorHandleDiskFull;

    private static int Win32Code(Exception exception) => exception.HResult & 0xFFFF;
}

/// <summary>Opens a file for reading while another writer (a log, a running save) still has it open.</summary>
internal static class SharedFileRead
{
    public static FileStream Open(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
}
