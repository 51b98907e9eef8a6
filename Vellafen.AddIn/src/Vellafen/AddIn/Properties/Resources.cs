/*
 * Lazily loads the embedded logo PNG into a byte array and caches it. When the resource is
 * missing, an empty array is returned without being cached, so the lookup runs again on every
 * later access.
 */
using System.Reflection;

namespace Vellafen.AddIn.Properties;

internal static class Resources
{
    private static byte[]? _logo;

    internal static byte[] logo
    {
        get
        {
            if (_logo is not null) return _logo;
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Vellafen.AddIn.Resources.logo.png");
            if (stream is null) return Array.Empty<byte>();
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            _logo = ms.ToArray();
            return _logo;
        }
    }
}
