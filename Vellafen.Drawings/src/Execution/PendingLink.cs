using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// A link asked of the API and re-read afterwards rather than believed when the call
/// returned.
/// </summary>
/// <remarks>
/// The link is described by what it was for and by a check that reads the drawing back;
/// the check runs later, and names the link when it did not take.
/// </remarks>
internal readonly record struct PendingLink(string Description, Func<string?> Problem)
{
    /// <summary>
    /// A link that is re-read rather than trusted when its returning call said yes:
    /// <paramref name="took"/> reads <paramref name="note"/> back, and the link's
    /// <paramref name="description"/> is its problem when the read-back fails.
    /// </summary>
    public static PendingLink Checked(INote note, string description, Func<INote, bool> took) =>
        new(description, () => took(note) ? null : description);
}
