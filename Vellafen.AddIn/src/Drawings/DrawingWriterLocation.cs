using Vellafen.AddIn.Core.Version;
using Vellafen.Drawings.Execution;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// The drawing writing engine's configuration: its store directory (the shared root, see <see cref="DrawingRecordsLocation"/>)
/// and the build identity it reports.
/// </summary>
internal static class DrawingWriterLocation
{
    /// <summary>
    /// Each call builds a new writer from the current user's records root and the running build's
    /// version.
    /// </summary>
    public static DrawingWriter ForThisAddIn() =>
        new(DrawingRecordsLocation.ForThisUser(), new DrawingBuildVersion(BuildIdentity.Running.Version.ToString()));
}
