/*
 * Reads a resource embedded in this assembly as text; if the name is not found or reading fails,
 * it logs and returns an empty string instead of throwing.
 */
using System;
using System.IO;
using System.Reflection;

namespace Vellafen.AddIn.Utils;

public static class EmbeddedResourceLoader
{
    public static string LoadAsString(string resourceName)
    {
        try
        {
            var assembly = Assembly.GetExecutingAssembly();
            using var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream == null)
            {
                Logger.Warn($"Embedded resource not found: {resourceName}");
                return string.Empty;
            }
            // StreamReader defaults to UTF-8 and detects a byte-order mark.
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
        catch (Exception ex)
        {
            Logger.Error($"Failed to load embedded resource: {resourceName}", ex);
            return string.Empty;
        }
    }
}
