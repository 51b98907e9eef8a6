using Vellafen.AddIn.Utils;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Turns an exception a tool threw into the error payload the model receives — and, when the
/// exception describes a lost COM connection to SolidWorks, marks the session and the connection
/// health as suspect.
/// </summary>
internal static class ThrownToolResult
{
    /// <summary>
    /// The summary recorded on the session when a tool lost the connection to SolidWorks.
    /// </summary>
    internal const string ConnectionLostSummary = "Lost the connection to SolidWorks — it may have been closed or " +
        "stopped responding. Reopen your model and try again.";

    /// <summary>
    /// The disposition for one thrown tool exception. A lost connection is recorded on the gate
    /// (first one wins), reported to the connection health and logged as an error; anything else
    /// is logged as a warning. Either way the exception is returned as an error result.
    /// </summary>
    internal static string Record(LoopExecutionContext ctx, string toolName, Exception thrown)
    {
        // Only a lost COM connection marks the session; other exceptions stay a per-tool failure.
        if (ComConnectionLost.Describes(thrown))
        {
            // The first loss wins, since a later tool fails the same way and must not overwrite
            // the summary.
            ctx.Gate.ComConnectionLostSummary ??= ConnectionLostSummary;
            // The HRESULT is written as 8 hex digits so the log and health reason identify the COM
            // failure.
            SolidWorksComHealth.MarkSuspect(
                $"{toolName} lost the SolidWorks connection (0x{thrown.HResult:X8})");
            Logger.Error(
                $"[Agent] tool {toolName}: SolidWorks COM connection lost " +
                $"(0x{thrown.HResult:X8}): {thrown.Message}");
        }
        else
        {
            // An ordinary tool exception is expected traffic and is logged as a warning, not an
            // error.
            Logger.Warn("[Agent] tool " + toolName + " threw: " + thrown.Message);
        }

        // Both paths return an error result, so a throw never ends the agent loop, and the model
        // sees the message.
        return OperationResult.FromException(thrown, thrown.Message).ToJson();
    }
}
