using System.Collections.Generic;
using System.IO;
using Vellafen.Drawings.Contracts;

namespace Vellafen.AddIn.Core.Drawings
{
    /// <summary>
    /// One reference the account has on file.
    /// </summary>
    internal sealed record StoredReference(string AttachmentId, string Path, string ArtifactId)
    {
        /// <summary>
        /// The file's name is its own pair key, which is what a reference is before it has been
        /// classified.
        /// </summary>
        public IReadOnlyList<string> PairKeys { get; init; } =
            new[] { System.IO.Path.GetFileNameWithoutExtension(Path) };

        /// <summary>Withdrawable as far as the account can affect it.</summary>
        public bool Withdrawable { get; init; } = true;

        /// <summary>
        /// Each stored reference yields one file per pair key, so a reference with two keys is sent
        /// twice, once under each key, and a reference with no keys is not sent at all.
        /// </summary>
        public static ReferenceDrawingPackage PackageOf(
            IEnumerable<StoredReference> stored,
            string standardId,
            LearnTerms terms)
        {
            // References whose path is empty or whitespace are left out before their pair keys are
            // expanded.
            return new ReferenceDrawingPackage
            {
                StandardId = standardId,
                Language = terms.Language,
                Files = stored
                    .Where(reference => !string.IsNullOrWhiteSpace(reference.Path))
                    .SelectMany(reference => reference.PairKeys
                        .Select(pairKey => reference.AsReferenceFile(pairKey, terms.Keep)))
                    .ToList()
            };
        }

        /// <summary>
        /// The artifact id goes out only for a withdrawable reference; otherwise it is null. The
        /// file type is the extension without its dot, in capitals: "part.SLDDRW" gives "SLDDRW",
        /// and a path with no extension gives an empty type.
        /// </summary>
        private ReferenceFile AsReferenceFile(string pairKey, bool keep)
        {
            return new ReferenceFile
            {
                FileName = System.IO.Path.GetFileName(Path),
                LocalPath = Path,
                FileType = (System.IO.Path.GetExtension(Path) ?? "").TrimStart('.').ToUpperInvariant(),
                PairKey = pairKey,
                ArtifactId = Withdrawable ? ArtifactId : null,
                Keep = keep
            };
        }
    }
}
