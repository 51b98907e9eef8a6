using System.Drawing;
using System.Runtime.InteropServices;
using Vellafen.AddIn.Properties;

namespace Vellafen.AddIn.Utils;

/// <summary>Loads the task pane's icon from the embedded logo.</summary>
public static class IconLoader
{
    /// <summary>The logo as an image; null when the resource is missing or unreadable.</summary>
    public static Image? GetVellafenIcon()
    {
        var bytes = Resources.logo;
        if (bytes.Length == 0) return null;
        try
        {
            using var stream = new MemoryStream(bytes);
            // Image.FromStream needs its stream for the image's lifetime, so a copy detached from it is returned.
            using var image = Image.FromStream(stream);
            return new Bitmap(image);
        }
        catch (Exception ex) when (ex is ArgumentException or ExternalException or OutOfMemoryException)
        {
            Logger.Warn($"[IconLoader] the embedded logo could not be read: {ex.Message}");
            return null;
        }
    }
}
