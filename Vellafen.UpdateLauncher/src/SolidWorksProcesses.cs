/*
 * Lists, inspects and ends the SLDWORKS processes on this machine through the ISolidWorksProcesses
 * interface, whose only implementation is exposed as Live. Running takes a snapshot of each
 * process: its pid, UTC start time, whether it has a main window, and whether it responds.
 * EndWindowless and EndHung share End, which looks the pid up again, checks that it still names an
 * SLDWORKS process that has not exited, and lets the caller refuse it before killing. ParentOf
 * maps each pid to its parent pid, from a Toolhelp snapshot on Windows and from /proc elsewhere.
 * Every call opens and disposes its own Process objects, so no state is kept between calls.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Vellafen.UpdateLauncher;

/// <summary>The SLDWORKS.exe processes of this machine.</summary>
internal static class SolidWorksProcesses
{
    /// <summary>
    /// One shared stateless instance; callers can swap in another ISolidWorksProcesses, for example
    /// in tests.
    /// </summary>
    public static ISolidWorksProcesses Live { get; } = new LiveProcesses();

    /// <summary>
    /// Without ".exe", as both Process.GetProcessesByName and Process.ProcessName expect.
    /// </summary>
    private const string ProcessName = "SLDWORKS";

    /// <summary>How long an ended process is given to be gone.</summary>
    private static readonly TimeSpan Grace = TimeSpan.FromSeconds(10);

    private sealed class LiveProcesses : ISolidWorksProcesses
    {
        public IReadOnlyList<SolidWorksProcessSnapshot> Running()
        {
            var running = new List<SolidWorksProcessSnapshot>();
            foreach (var process in Process.GetProcessesByName(ProcessName))
            {
                using (process)
                {
                    try
                    {
                        // Only a process with a main window can be hung: a windowless one is
                        // reported as responding, so Responding is never queried for it.
                        var window = process.MainWindowHandle != IntPtr.Zero;
                        running.Add(new SolidWorksProcessSnapshot(process.Id, StartedUtc(process), window, !window || process.Responding));
                    }
                    // Exited during the sweep.
                    catch (InvalidOperationException) { }
                }
            }
            return running;
        }

        /// <summary>
        /// Toolhelp exists only on Windows; every other platform is assumed to have a /proc file
        /// system.
        /// </summary>
        public IReadOnlyDictionary<int, int> ParentOf() =>
            Environment.OSVersion.Platform == PlatformID.Win32NT ? ParentsFromSnapshot() : ParentsFromProc();

        /// <summary>
        /// Null both when the pid is no longer running and when its start time cannot be read.
        /// </summary>
        public DateTime? StartedUtcOf(int pid)
        {
            try
            {
                using var process = Process.GetProcessById(pid);
                return StartedUtc(process);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// A process that has a window is left alone, and a windowless one is killed outright with
        /// no request to close.
        /// </summary>
        public EndResult EndWindowless(int pid) =>
            End(pid, static p => p.MainWindowHandle != IntPtr.Zero ? EndResult.HasWindow : null, askToClose: false);

        /// <summary>
        /// A process is ended only when it has a window that does not respond; it is first asked to
        /// close.
        /// </summary>
        public EndResult EndHung(int pid) =>
            End(pid, static p => p.MainWindowHandle == IntPtr.Zero || p.Responding ? EndResult.NotHung : null, askToClose: true);

        public void BringForward(IEnumerable<int> pids)
        {
            foreach (var pid in pids)
            {
                try
                {
                    using var process = Process.GetProcessById(pid);
                    var window = process.MainWindowHandle;
                    if (window == IntPtr.Zero)
                        continue;
                    // A minimised window is restored first, so the foreground call brings up a
                    // visible window. A pid that has exited or cannot be reached is skipped
                    // without stopping the loop.
                    if (IsIconic(window))
                        ShowWindow(window, SwRestore);
                    SetForegroundWindow(window);
                }
                catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception) { }
            }
        }
    }

    private static DateTime? StartedUtc(Process process)
    {
        try
        {
            return process.StartTime.ToUniversalTime();
        }
        // Another session's or a more elevated process does not tell its start time.
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Ends the process unless it is gone, no longer SLDWORKS.exe (a reused pid), or refused by
    /// <paramref name="refuse"/>. A hung window is first asked to close, then killed.
    /// </summary>
    private static EndResult End(int pid, Func<Process, EndResult?> refuse, bool askToClose)
    {
        Process process;
        try
        {
            process = Process.GetProcessById(pid);
        }
        catch (ArgumentException)
        {
            return EndResult.AlreadyGone;
        }

        using (process)
        {
            try
            {
                // HasExited is checked before ProcessName, because reading the name of an exited
                // process throws.
                if (process.HasExited)
                    return EndResult.AlreadyGone;
                if (!string.Equals(process.ProcessName, ProcessName, StringComparison.OrdinalIgnoreCase))
                    return EndResult.NotOurs;
                if (refuse(process) is { } refused)
                    return refused;
                // CloseMainWindow returns false when no close message could be sent, and the wait
                // is then skipped. Each wait lasts Grace (10,000 ms), so a process that ignores
                // both the close request and the kill takes about 20 s.
                if (askToClose && process.CloseMainWindow() && process.WaitForExit((int)Grace.TotalMilliseconds))
                    return EndResult.Closed;
                process.Kill();
                return process.WaitForExit((int)Grace.TotalMilliseconds) ? EndResult.Killed : EndResult.SurvivedGrace;
            }
            catch (InvalidOperationException)
            {
                return EndResult.AlreadyGone;
            }
            catch (Win32Exception)
            {
                return EndResult.Failed;
            }
        }
    }

    /// <summary>Linux and other Unix systems: the fourth field of /proc/[pid]/stat.</summary>
    private static Dictionary<int, int> ParentsFromProc()
    {
        var parents = new Dictionary<int, int>();
        foreach (var directory in Directory.EnumerateDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(directory), out var pid))
                continue;
            try
            {
                // "pid (name) state ppid ...": the name may hold spaces and parentheses.
                var stat = File.ReadAllText(Path.Combine(directory, "stat"));
                // Only the last ')' is reliable. For "12 (a) b) S 1 …", everything two characters
                // past it is "S 1 …": fields[0] is the state and fields[1] is the parent pid, 1.
                var fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
                if (fields.Length > 1 && int.TryParse(fields[1], out var parent))
                    parents[pid] = parent;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return parents;
    }

    private static Dictionary<int, int> ParentsFromSnapshot()
    {
        var parents = new Dictionary<int, int>();
        var snapshot = CreateToolhelp32Snapshot(Th32csSnapProcess, 0);
        // -1 is INVALID_HANDLE_VALUE; the result is then an empty map, not an exception.
        if (snapshot == new IntPtr(-1))
            return parents;
        try
        {
            // Process32FirstW fails unless dwSize holds the struct size before the first call.
            var entry = new ProcessEntry32 { dwSize = (uint)Marshal.SizeOf<ProcessEntry32>() };
            for (var more = Process32FirstW(snapshot, ref entry); more; more = Process32NextW(snapshot, ref entry))
                parents[(int)entry.th32ProcessID] = (int)entry.th32ParentProcessID;
        }
        finally
        {
            // Runs even when the loop throws, so the snapshot handle is never leaked.
            CloseHandle(snapshot);
        }
        return parents;
    }

    private const uint Th32csSnapProcess = 0x2;
    private const int SwRestore = 9;

    /// <summary>
    /// Laid out as PROCESSENTRY32W. The heap id is an IntPtr so the struct size is right on both
    /// 32-bit and 64-bit, and 260 is MAX_PATH.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry32
    {
        public uint dwSize;
        public uint cntUsage;
        public uint th32ProcessID;
        public IntPtr th32DefaultHeapID;
        public uint th32ModuleID;
        public uint cntThreads;
        public uint th32ParentProcessID;
        public int pcPriClassBase;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szExeFile;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Process32FirstW(IntPtr snapshot, ref ProcessEntry32 entry);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Process32NextW(IntPtr snapshot, ref ProcessEntry32 entry);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr window);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr window, int command);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr window);
}
