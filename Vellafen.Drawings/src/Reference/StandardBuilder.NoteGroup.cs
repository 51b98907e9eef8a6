using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Reference;

public sealed partial class StandardBuilder
{
    /// <summary>
    /// One exact-trimmed-value note, accumulated before fuzzy-merging with
    /// near-duplicates — <see cref="Display"/> is the first wording seen for
    /// the bucket.
    /// </summary>
    private sealed class NoteGroup
    {
        /// <summary>
        /// Display is the first raw wording seen for the bucket, and it survives fuzzy merging when
        /// this group leads.
        /// </summary>
        public string Display { get; set; } = "";
        public List<ExtractedItem> Items { get; } = new();
        public List<string> Texts { get; } = new();
        /// <summary>
        /// Keys are compared ignoring case, while fingerprints are compared exactly.
        /// </summary>
        public HashSet<string> Keys { get; } = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> Fingerprints { get; } = new(StringComparer.Ordinal);
    }
}
