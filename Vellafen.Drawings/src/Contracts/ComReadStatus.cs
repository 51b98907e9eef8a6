namespace Vellafen.Drawings.Contracts;

/// <summary>
/// How a value was read out of the live session.
/// </summary>
public enum ComReadStatus
{
    /// <summary>Read back and measured.</summary>
    Measured,

    /// <summary>Read back, but estimated rather than measured.</summary>
    Estimated,

    /// <summary>The reader ran and came back empty.</summary>
    Unread,

    /// <summary>The value is not readable on this release.</summary>
    Unsupported,
}
