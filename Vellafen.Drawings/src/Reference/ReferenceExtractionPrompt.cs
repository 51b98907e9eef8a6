using System.Reflection;

namespace Vellafen.Drawings.Reference;

/// <summary>
/// The reference-drawing extraction checklist. The canonical text ships as the
/// <c>EXTRACTION_CHECKLIST.md</c> manifest resource; <see cref="Checklist"/> lazily reads
/// that resource on first use (cached).
/// </summary>
public static class ReferenceExtractionPrompt
{
    /// <summary>
    /// Matched by suffix, case-insensitively, so the resource is found whatever namespace prefix
    /// the build gives it.
    /// </summary>
    private const string ResourceSuffix = "EXTRACTION_CHECKLIST.md";

    private static string? _cached;

    /// <summary>
    /// The full checklist text. Reads the embedded manifest resource on first access.
    /// Returns an empty string if the resource is missing.
    /// </summary>
    public static string Checklist
    {
        get
        {
            // The cache is not locked; concurrent first reads may each load the resource, which
            // yields the same text.
            if (_cached is not null)
            {
                return _cached;
            }
            // A missing resource is cached as empty, so the lookup is not retried on later reads.
            _cached = LoadEmbedded() ?? string.Empty;
            return _cached;
        }
    }

    private static string? LoadEmbedded()
    {
        var assembly = typeof(ReferenceExtractionPrompt).Assembly;
        // If several resource names end with the suffix, the first listed wins.
        var name = assembly.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith(ResourceSuffix, StringComparison.OrdinalIgnoreCase));
        if (name is null)
        {
            return null;
        }
        using var stream = assembly.GetManifestResourceStream(name);
        if (stream is null)
        {
            return null;
        }
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
