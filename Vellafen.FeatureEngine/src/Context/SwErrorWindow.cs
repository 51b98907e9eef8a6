using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Whatever SolidWorks has complained about into its own message window.
///
/// When something fails, SolidWorks very often says why, and the word it
/// uses is the whole point: the doc-polluted case said a face was “degenerate”,
/// which is the difference between a fix and a guess.
///
/// A separate type, for the same reason <see cref="SystemOptions"/> is one:
/// 'the thing under the error lens' travels with the context it reads.
/// </summary>
public readonly record struct SwErrorWindow(ISldWorks App)
{
    /// <summary>
    /// What SolidWorks said since the last read, in full.
    ///
    /// Empty when it never opened its message window for this lot. That is
    /// “SolidWorks could not tell me”, not a failure of its own, so the view
    /// above falls back to the exception rather than printing an empty attempt.
    /// </summary>
    public string Read() => SwErrorMessages.Drain(App).Messages;

    /// <summary>
    /// The same read, made into one sentence a person can use.
    ///
    /// SolidWorks sometimes leaves
    /// <c>GetErrorMessages</c> empty for a call that fails.
    /// </summary>
    public string Reported()
    {
        // Each call drains the window, so a second read in the same lot sees only what was said
        // after this one; read once and keep the result.
        var read = SwErrorMessages.Drain(App);
        // Three outcomes, tried in order: text SolidWorks said, a reason the read itself failed,
        // and otherwise a plain statement that the window was empty, so the caller never prints a
        // blank sentence.
        return read.Messages is { } said
            ? "SolidWorks reported: " + said
            : read.Unreadable is { } unreadable
                ? "SolidWorks' error messages could not be read: " + unreadable
                : "SolidWorks reported nothing (GetErrorMessages was empty)";
    }
}
