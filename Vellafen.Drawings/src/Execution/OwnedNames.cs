namespace Vellafen.Drawings.Execution;

/// <summary>
/// The form one skill's name for a drawn thing takes beside another's.
/// </summary>
/// <remarks>
/// <para>
/// A name travels as one string, so the skill that made it is told apart by the string
/// itself: one part that is the thing named, one that is the skill owning it, joined by
/// <see cref="Separator"/>.
/// </para>
/// </remarks>
internal static class OwnedNames
{
    /// <summary>The separator between a name's thing and its owner.</summary>
    public const string Separator = "@";

    /// <summary>Builds the name; <c>null</c> when either part is missing.</summary>
    public static string? Of(string? name, string? owner)
    {
        // Each part is trimmed before joining, so " hole " and " skillA " give "hole@skillA".
        return string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(owner)
            ? null
            : name.Trim() + Separator + owner.Trim();
    }

    /// <summary>
    /// Whether a handle is exactly two non-blank parts divided by the separator once only.
    /// </summary>
    public static bool IsOwned(string? handle)
    {
        // Splitting keeps empty pieces, so "a@" fails the blank check. A name holding "@" itself
        // splits into three pieces and is not owned.
        string[]? parts = handle?.Split(Separator);
        return parts is [var name, var owner]
               && !string.IsNullOrWhiteSpace(name)
               && !string.IsNullOrWhiteSpace(owner);
    }
}
