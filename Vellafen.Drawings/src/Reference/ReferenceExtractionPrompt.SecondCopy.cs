using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Vellafen.Drawings.Reference
{
    /// <summary>
    /// Loads the reference-image extraction checklist (<c>EXTRACTION_CHECKLIST.md</c>,
    /// embedded in this assembly) once and caches it. When the resource is missing the
    /// checklist is empty.
    /// </summary>
    public static class ReferenceExtractionPrompt
    {
        private const string ResourceSuffix = "EXTRACTION_CHECKLIST.md";

        private static string _cached;

        public static string Checklist
        {
            get
            {
                // The cache is not locked, so concurrent first reads may each load the resource.
                if (_cached != null) return _cached;
                // A missing resource is cached as an empty string so the lookup is not repeated.
                _cached = LoadEmbedded() ?? "";
                return _cached;
            }
        }

        private static string LoadEmbedded()
        {
            var asm = typeof(ReferenceExtractionPrompt).Assembly;
            // Resource names are namespace-prefixed ("…Vellafen.Drawings.Reference.EXTRACTION_CHECKLIST.md")
            var name = asm.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith(ResourceSuffix, StringComparison.OrdinalIgnoreCase));
            if (name == null) return null;
            using var stream = asm.GetManifestResourceStream(name);
            if (stream == null) return null;
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
    }
}
