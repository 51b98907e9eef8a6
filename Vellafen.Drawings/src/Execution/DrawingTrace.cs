using System.Diagnostics;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Writes execution-pipeline warnings through <see cref="Trace.TraceWarning(string)"/>.
/// </summary>
internal static class DrawingTrace
{
    public static void Warn(string message)
    {
        // Goes to whatever trace listeners the process has configured; with none, the warning is
        // dropped.
        Trace.TraceWarning(message);
    }
}
