using Vellafen.Shared;

namespace Vellafen.AddIn.Utils;

/// <summary>
/// Resolves the folder a <see cref="UserDataItem"/> names.
/// </summary>
internal static class VellafenDataPaths
{
    /// <summary>
    /// Every call reads VellafenFolders.Current, so the result follows whichever folder set is
    /// current at that moment.
    /// </summary>
    internal static string Of(UserDataItem item) => item.Root switch
    {
        UserDataRoot.Roaming => VellafenFolders.Current.Roaming(item.Name),
        UserDataRoot.Local => VellafenFolders.Current.Local(item.Name),
        UserDataRoot.Transient => VellafenFolders.Current.Transient(item.Name),
        _ => throw new ArgumentOutOfRangeException(nameof(item), item.Root, "a user-data item names no known root"),
    };
}
