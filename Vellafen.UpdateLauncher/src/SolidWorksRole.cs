namespace Vellafen.UpdateLauncher;

/// <summary>How a SolidWorks process is treated, fixed when it is observed.</summary>
internal enum SolidWorksRole
{
    /// <summary>Has a desktop window.</summary>
    Window,
    /// <summary>No window, owned by this update and not yet ended.</summary>
    Leftover,
    /// <summary>Neither: not ours to end, or ending it was already attempted.</summary>
    Background,
}
