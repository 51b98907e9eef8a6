using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Replica;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// A reference drawing that could not be recreated, and the reason recorded for it.
/// </summary>
internal sealed record ReplicaMiss(string Reference, string Reason)
{
    /// <summary>
    /// Records that recreating a stored drawing stopped and the drawing fell back to planning.
    /// </summary>
    public static ReplicaMiss FellBackToPlanning(
        StoredReplica replica,
        string modelPath,
        ReplicaRecreated.NotRecreated why)
    {
        // Only the model's file name is logged, not its full path; the detailed reason goes to the
        // log, not to the person.
        Logger.Warn(
            $"[DrawingReplica] fell back to planning '{System.IO.Path.GetFileName(modelPath)}': {why.Reason}");
        // The recorded reason must be one Because in StandardUseLine can say, or building the line
        // for this miss throws.
        return new ReplicaMiss(replica.Reference.File, "recreationStopped");
    }
}
