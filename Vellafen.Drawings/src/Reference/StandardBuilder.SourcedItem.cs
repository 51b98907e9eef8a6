using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Reference;

public sealed partial class StandardBuilder
{
    /// <summary>
    /// An extracted item plus the fingerprint of the drawing pattern it came
    /// from. The fingerprint is the identity of the SOURCE DRAWING, so
    /// distinct support is counted in drawings even when one pattern carried
    /// several agreeing items (title_block once on each of three drawings).
    /// </summary>
    private readonly record struct SourcedItem(ExtractedItem Item, string Fingerprint);
}
