using Vellafen.Shared;
using Vellafen.Drawings.Execution.Journal;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// Where this user's drawing records live.
/// </summary>
internal static class DrawingRecordsLocation
{
    /// <summary>
    /// This user's records on this machine.
    /// </summary>
    public static DrawingRecords ForThisUser() => new(VellafenFolders.Current.Local("drawing-records"));
}
