using System;
using Vellafen.AddIn.Core.SolidWorksAutomation;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>The wire reason codes a document save attempt ends in.</summary>
/// <remarks>
/// These strings also travel to the web app over the bridge, which matches on them exactly, so
/// the wire has to carry a closed code rather than an English sentence the client would then
/// have to compare. The on-machine sentence stays with <c>DocumentSaveFailure.Describe</c>.
/// </remarks>
internal static class UnsavedWorkReasons
{
    /// <summary>
    /// These values are matched exactly by the client, so renaming one breaks it.
    /// </summary>
    public const string ReadOnly = "readOnly";
    public const string ProtectedPath = "protectedPath";
    public const string SaveFailed = "saveFailed";
    public const string Unconfirmed = "unconfirmed";

    // A failure this mapping has not been taught throws rather than falling back to a code the
    // client does not know.
    internal static string Of(DocumentSaveFailure failure) => failure switch
    {
        DocumentSaveFailure.ReadOnly => ReadOnly,
        DocumentSaveFailure.ProtectedPath => ProtectedPath,
        DocumentSaveFailure.SaveFailed => SaveFailed,
        DocumentSaveFailure.Unconfirmed => Unconfirmed,
        _ => throw new ArgumentOutOfRangeException(nameof(failure), failure, null)
    };
}
