using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Reference;

/// <summary>
/// Surface-finish symbol text parts, keyed by their interop constant name without its
/// <c>swSFSymbol</c> prefix.
/// </summary>
internal static class SurfaceFinishTexts
{
    /// <summary>
    /// Stored keys depend on this exact prefix; changing it changes every key Key produces, and
    /// Part would no longer find keys already stored.
    /// </summary>
    private const string Prefix = "swSFSymbol";

    /// <summary>The key of one finish-symbol text part: its constant name without the prefix.</summary>
    public static string Key(swSurfaceFinishSymbolText_e part) =>
        SwEnumNames.Token<swSurfaceFinishSymbolText_e>((int)part, Prefix);

    /// <summary>The text a stored key names, or <c>null</c> for a key no interop constant carries.</summary>
    public static swSurfaceFinishSymbolText_e? Part(string key) =>
        Enum.GetValues<swSurfaceFinishSymbolText_e>()
            .Where(part => string.Equals(Key(part), key, StringComparison.Ordinal))
            .Select(part => (swSurfaceFinishSymbolText_e?)part)
            .FirstOrDefault();
}
