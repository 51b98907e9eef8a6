using Vellafen.AddIn.Core.DynamicContext;

namespace Vellafen.AddIn.Utils;

/// <summary>
/// Turns an exception into a short, scrubbed, single-line reason that can be shown to the user.
/// </summary>
public static class UserFacingFailure
{
    /// <summary>
    /// The cap applies to the scrubbed message only; the type name and ": " are added afterwards,
    /// so the result can be somewhat longer.
    /// </summary>
    private const int MaxReasonChars = 300;

    public static string Describe(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        // Scrubbing runs before truncation so that a username or path cut at the boundary cannot
        // survive as a fragment.
        var reason = TextTruncation.EllipsizeSingleLine(TelemetryRedaction.ScrubLogLine(exception.Message), MaxReasonChars);
        // An empty message after scrubbing yields the bare type name, without a dangling ": ".
        return reason.Length != 0
            ? exception.GetType().Name + ": " + reason
            : exception.GetType().Name;
    }
}
