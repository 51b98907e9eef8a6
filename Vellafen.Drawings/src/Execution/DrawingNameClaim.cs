namespace Vellafen.Drawings.Execution;

/// <summary>
/// A hold on the <c>.slddrw</c> path a drawing is about to be saved as
/// (see <c>.vellafen/reports/0009</c>, bug 5). Saving over a name that
/// was never opened fails silently and abandons the drawing with the
/// part (report 0007, call 3), so the path is taken on disk first.
///
/// <para>
/// A name whose file is already there is never taken: the path is not
/// VELLAFEN's to release. VELLAFEN's file is a zero length one held with
/// <c>FileShare.None</c> while it is made, so no other document can
/// take the name in between.
/// </para>
/// </summary>
internal sealed class DrawingNameClaim
{
    /// <summary>
    /// Only Take constructs a claim, so every instance stands for a file this code created itself.
    /// </summary>
    private DrawingNameClaim( string path ) => Path = path;

    public string Path { get; }

    /// <summary>
    /// Whether the file on disk is still the empty one VELLAFEN claimed —
    /// i.e. SolidWorks never overwrote it. A file with any content is not
    /// swallowed (<c>.vellafen/reports/0016</c>, observation 4.1).
    /// </summary>
    public bool StillEmpty
    {
        get
        {
            var file = new FileInfo( Path );

            return file is { Exists: true, Length: 0 };
        }
    }

    /// <summary>
    /// CreateNew fails when the file exists, which is what keeps an existing drawing from ever
    /// being claimed. Null means the name is held elsewhere; any other IOException, with no file
    /// present, propagates to the caller.
    /// </summary>
    public static DrawingNameClaim? Take( string path )
    {
        try
        {
            // The stream is closed at once: the claim is the zero-length file on disk, not an open
            // handle.
            using ( new FileStream( path,
                                    FileMode.CreateNew,
                                    FileAccess.Write,
                                    FileShare.None ) )
            {
            }

            return new DrawingNameClaim( path );
        }
        catch ( IOException ) when ( File.Exists( path ) )
        {
            // Taken by something else — another build running at this
            // moment, or the file itself: never VELLAFEN's to release.
            return null;
        }
    }

    /// <summary>
    /// Releases the path when SolidWorks never overwrote the empty file —
    /// i.e. the save it then prompted for was refused — so the name is not
    /// left behind on a run that verified nothing. <c>null</c> on success;
    /// otherwise the note naming the <c>.slddrw</c> the workspace is left
    /// holding and that the exit code must then not treat as clean
    /// (<c>.vellafen/reports/0016</c>, observation 4.1).
    /// </summary>
    public string? Released()
    {
        try
        {
            // The length check keeps a file SolidWorks has since written from being deleted; a
            // missing file makes this a no-op that still reports success.
            if ( StillEmpty )
            {
                File.Delete( Path );
            }

            return null;
        }
        catch ( Exception ex ) when ( ex is IOException or System.UnauthorizedAccessException )
        {
            // Only the file name goes into the note, not the full path.
            return $"the empty file VELLAFEN made to hold the name '{System.IO.Path.GetFileName( Path )}' " +
                   $"was left behind ({ex.GetType().Name}: {ex.Message})";
        }
    }
}
