using SolidWorks.Interop.swconst;
using Vellafen.Shared;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// What a file's extension makes of it: a native part, assembly or drawing, a drawing exchange file
/// that enters as a part sketch, or nothing this application loads. Extensions compare ignoring case.
/// </summary>
public static class CadFileHandling
{
    public static readonly IReadOnlyList<string> NativeExtensions =
        new[] { CadFileExtensions.Part, CadFileExtensions.Assembly, CadFileExtensions.Drawing };

    /// <summary>The drawing exchange formats that enter as a part sketch.</summary>
    public static readonly IReadOnlyList<string> SketchImportExtensions =
        new[] { CadFileExtensions.Dxf, CadFileExtensions.Dwg };

    /// <summary>Every extension this application loads: the native ones, then the sketch imports.</summary>
    public static readonly IReadOnlyList<string> LoadableExtensions =
        NativeExtensions.Concat(SketchImportExtensions).ToArray();

    /// <summary>True when the file's extension opens natively or imports as a part sketch.</summary>
    public static bool IsLoadable(string path) => For(path) != CadFileLoad.Unsupported;

    public static bool IsNativeDocumentExtension(string extension) =>
        NativeExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase);

    /// <summary>The document type a native file's extension names, or null for any other file.</summary>
    public static swDocumentTypes_e? NativeDocumentType(string path) =>
        Path.GetExtension(path ?? "").ToLowerInvariant() switch
        {
            CadFileExtensions.Part => swDocumentTypes_e.swDocPART,
            CadFileExtensions.Assembly => swDocumentTypes_e.swDocASSEMBLY,
            CadFileExtensions.Drawing => swDocumentTypes_e.swDocDRAWING,
            _ => null,
        };

    public static string? NativeExtensionOf(swDocumentTypes_e type) => type switch
    {
        swDocumentTypes_e.swDocPART => CadFileExtensions.Part,
        swDocumentTypes_e.swDocASSEMBLY => CadFileExtensions.Assembly,
        swDocumentTypes_e.swDocDRAWING => CadFileExtensions.Drawing,
        _ => null,
    };

    /// <summary>The name without a trailing native extension; any other name comes back unchanged.</summary>
    public static string StripNativeExtension(string name)
    {
        foreach (var extension in NativeExtensions)
        {
            if (name.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                return name.Substring(0, name.Length - extension.Length);
        }
        return name;
    }

    public static CadFileLoad For(string path)
    {
        if (NativeDocumentType(path) is not null) return CadFileLoad.OpenNative;
        var extension = Path.GetExtension(path ?? "");
        return string.Equals(extension, CadFileExtensions.Dxf, StringComparison.OrdinalIgnoreCase)
               || string.Equals(extension, CadFileExtensions.Dwg, StringComparison.OrdinalIgnoreCase)
            ? CadFileLoad.ImportToPartSketch
            : CadFileLoad.Unsupported;
    }
}
