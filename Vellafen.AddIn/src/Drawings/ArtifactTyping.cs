namespace Vellafen.AddIn.Core.Drawings
{
    /// <summary>
    /// What the host knows about a referenced artifact's part type, who said so,
    /// and the id of the drawing pair it belongs to.
    /// </summary>
    public sealed record ArtifactTyping(
        string? PartType,
        string? Source,
        string? PairId)
    {
        /// <summary>
        /// What the detector decided: a part type, a pair whose type waits for its
        /// drawing, or nothing.
        /// </summary>
        public static ArtifactTyping? For(AttachedReferenceClassification? detected)
        {
            // A known part type wins over the waiting-for-drawing case; the pair id then may still
            // be null.
            return detected switch
            {
                { PartType: { } partType } => new ArtifactTyping(partType, "detector", detected.PairId),
                { TypeWaitsForItsDrawing: true, PairId: { } pairId } => new ArtifactTyping(null, "detector", pairId),
                _ => null,
            };
        }

        /// <summary>
        /// The query string parameters for this typing, empty when nothing is known.
        /// Values are escaped like the rest of the query.
        /// </summary>
        public string Query()
        {
            // Source is only non-null here when built by For; a typing built elsewhere with a part
            // type and no source would fail at the escape call.
            return (PartType is null ? "" : $"&partType={Uri.EscapeDataString(PartType)}&partTypeSource={Uri.EscapeDataString(Source!)}")
                 + (PairId is null ? "" : $"&pairId={Uri.EscapeDataString(PairId)}");
        }
    }
}
