namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Reads the SolidWorks session's error messages. The log is shared by the whole session, so
/// it is drained before a read that should be explained and read again afterwards.
/// </summary>
public static class SwErrorMessages
{
    private const string NoApplication = "no SolidWorks application is bound to this call";

    /// <summary>Opens a window on the application bound to the current thread.</summary>
    public static SwErrorWindow Open() => Open(SwApplicationContext.Current);

    public static SwErrorWindow Open(SolidWorks.Interop.sldworks.ISldWorks? app)
    {
        // Whatever the log already holds belongs to earlier work, so it is read and thrown away
        // before the window opens.
        _ = Drain(app);
        return new SwErrorWindow(app);
    }

    /// <summary>
    /// One read of the session's error messages. Null Messages with a present Unreadable means
    /// the messages could not be read, which is kept apart from there being none.
    /// </summary>
    internal static SwErrorRead Drain(SolidWorks.Interop.sldworks.ISldWorks? app)
    {
        if (app is null)
            return new SwErrorRead(null, NoApplication);

        try
        {
            // Only the count and message text are used; the other two outputs are ignored.
            int count = app.GetErrorMessages(out object messages, out _, out _);
            // A non-positive count means no messages, reported as null text with no error, unlike
            // a failed read.
            var text = count <= 0 ? null : Join(messages as object[]);

            return new SwErrorRead(text, null);
        }
        catch (System.Exception ex)
        {
            // Any failure of the call is turned into an Unreadable reason rather than thrown.
            return new SwErrorRead(null, ex.Message);
        }
    }

    /// <summary>
    /// Trims each message, drops blank and repeated ones and joins the rest with " / ";
    /// null when nothing remains.
    /// </summary>
    internal static string? Join(System.Collections.Generic.IEnumerable<object>? messages)
    {
        if (messages is null) return null;

        // Non-string entries are skipped; duplicates are removed after trimming, so "a" and " a "
        // count once.
        var strings = messages.OfType<string>()
                              .Select(m => m.Trim())
                              .Where(m => m.Length > 0)
                              .Distinct(System.StringComparer.Ordinal)
                              .ToArray();

        return strings.Length == 0 ? null : string.Join(" / ", strings);
    }
}

internal readonly record struct SwErrorRead(string? Messages, string? Unreadable);
