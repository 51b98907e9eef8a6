using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// Reads the configuration names a document defines.
///
/// <para><c>GetConfigurationNames</c> may hand back a <c>string[]</c> or an
/// <c>object[]</c>; both are accepted here, blank names are dropped, and any
/// other result reads as no names.</para>
/// </summary>
internal static class ConfigurationNameReader
{
    /// <summary>
    /// The configuration names of <paramref name="doc"/>, or an empty list when
    /// SOLIDWORKS reports none or the call fails.
    /// </summary>
    public static IReadOnlyList<string> Read(IModelDoc2 doc)
    {
        object? names;
        try
        {
            // Any exception from the call is swallowed and reads as no configurations, so callers
            // cannot tell a failure from a document with none.
            names = doc.GetConfigurationNames();
        }
        catch
        {
            return Array.Empty<string>();
        }

        // Null and any other shape fall to the last arm; object entries are stringified, so a null
        // entry becomes empty and is then dropped.
        return names switch
        {
            string[] array => array.Where(n => !string.IsNullOrWhiteSpace(n)).ToList(),
            object?[] items => items
                .Select(x => x?.ToString() ?? string.Empty)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .ToList(),
            _ => Array.Empty<string>(),
        };
    }
}
