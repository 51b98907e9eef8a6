namespace Vellafen.UpdateLauncher;

/// <summary>
/// Lists SolidWorks processes with their parents and start times, ends them,
/// and brings their windows forward.
/// </summary>
internal interface ISolidWorksProcesses
{
    /// <summary>
    /// Each call is an independent sweep. SolidWorksWatch carries what earlier sweeps saw.
    /// </summary>
    IReadOnlyList<SolidWorksProcessSnapshot> Running();

    /// <summary>
    /// Parent process id keyed by process id, as the summary above describes.
    /// </summary>
    IReadOnlyDictionary<int, int> ParentOf();

    DateTime? StartedUtcOf(int pid);

    /// <summary>Ends a process that has no visible window.</summary>
    EndResult EndWindowless(int pid);

    /// <summary>Ends a windowed process that has stopped responding.</summary>
    EndResult EndHung(int pid);

    /// <summary>Brings the SolidWorks windows forward.</summary>
    void BringForward(IEnumerable<int> pids);
}
