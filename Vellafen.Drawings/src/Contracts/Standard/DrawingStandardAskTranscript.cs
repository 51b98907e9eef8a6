namespace Vellafen.Drawings.Contracts.Standard;

/// <summary>
/// The transcript line every surface keeps of a question, so the follow-up call stands the
/// question answered.
/// </summary>
public static class DrawingStandardAskTranscript
{
    /// <summary>
    /// The line the caller holds as the model's own turn, so the follow-up call that carries
    /// the user's answer needs no further instruction to stand the question answered.
    /// </summary>
    public static string Line(DrawingStandardAsk ask)
    {
        ArgumentNullException.ThrowIfNull(ask);
        // Only the question built by Choose carries this code; the one built without a reference
        // has none and reads as the no-reference line.
        var said = string.Equals(ask.Code, "RC-CHOOSE-REFERENCE", StringComparison.Ordinal)
            ? ChooseLine(ask, ModelReads(ask))
            : NoReferenceLine(ask, ModelReads(ask));
        var withTheSkip = ask.Offers("skip")
            ? $"{said} {SkipLine(ask)}"
            : said;
        // Each clause is appended only when it applies, so an ask with no skip, unlearned or
        // untyped references reads as one sentence.
        var withUnlearned = ask.Unlearned.Count == 0 ? withTheSkip : $"{withTheSkip} {UnlearnedLine(ask)}";
        return ask.ReferencesNeedingParts == 0 ? withUnlearned : $"{withUnlearned} {NeedingPartsLine(ask)}";
    }

    /// <summary>
    /// How the model reads: the part to be drawn, or each one of a batch when the card asks
    /// for several parts at once.
    /// </summary>
    private static string ModelReads(DrawingStandardAsk ask)
    {
        // A batch of several files names them all with the plural verb; a single file uses
        // ModelFileName instead.
        if (ask.ModelFileNames.Count > 1)
        {
            return $"{string.Join(", ", ask.ModelFileNames)} read";
        }
        return ask.ModelFileName is null || string.IsNullOrWhiteSpace(ask.ModelFileName)
            ? "The model reads"
            : $"{ask.ModelFileName} reads";
    }

    /// <summary>What skipping the type asked for means, as it reads back.</summary>
    private static string SkipLine(DrawingStandardAsk ask) =>
        $"The user can also skip drawing the {ask.PartType} models of this batch; the batch then goes on with the rest.";

    /// <summary>Said when the standard holds references whose part type is unknown, as it reads back.</summary>
    private static string NeedingPartsLine(DrawingStandardAsk ask) =>
        $"The standard also holds {ask.ReferencesNeedingParts} reference drawing(s) with no part type that could not "
        + "be read from a model on this computer, so they were not offered; the user can re-add each with its part or assembly to use it.";

    /// <summary>Said when held references were not learned from, as it reads back.</summary>
    private static string UnlearnedLine(DrawingStandardAsk ask) =>
        $"The standard also holds {string.Join(", ", ask.Unlearned.Select(candidate => candidate.DisplayName))}, but nothing was learned from it, so it was not offered; the user can retry learning it from the card or from Settings > Drawing standards.";

    /// <summary>Said when the missing reference is among several the standard holds, as it reads back.</summary>
    private static string ChooseLine(DrawingStandardAsk ask, string modelReads) =>
        $"{modelReads} as {ask.PartType}, and {Holding(ask)} "
        + $"reference drawings: {string.Join(", ", ask.Candidates.Select(candidate => candidate.DisplayName))}. "
        + "I asked the user which one to draw it from.";

    /// <summary>How a number of references reads back: the standard, or the chat holding them.</summary>
    private static string Holding(DrawingStandardAsk ask) =>
        ask.ChatScoped
            ? $"this chat holds {ask.Candidates.Count} attached"
            : $"the active drawing standard holds {ask.Candidates.Count} {ask.PartType}";

    /// <summary>Said when the standard holds no reference of the type at all, as it reads back.</summary>
    private static string NoReferenceLine(DrawingStandardAsk ask, string modelReads)
    {
        // Only the no-standard question lacks upload_reference, so its absence stands for no
        // active standard here.
        if (!ask.Offers("upload_reference"))
        {
            // No active standard: nothing to upload to, so the defaults are the offer.
            return $"{modelReads} as {ask.PartType}, and no active drawing standard or attached reference holds a {ask.PartType} reference. "
                + $"I asked the user to use VELLAFEN's ASME or ISO defaults for {ask.PartType}; "
                + "nothing is drawn until they answer.";
        }
        // The known types tell the user which types the standard can already draw, or that it
        // holds none yet.
        var known = ask.KnownPartTypes.Count == 0
            ? "It has no reference drawing of any part type yet."
            : $"It has references of {string.Join(", ", ask.KnownPartTypes)} only.";
        return $"{modelReads} as {ask.PartType}, and the active drawing standard has no {ask.PartType} reference. {known} "
               + $"I asked the user to attach a {ask.PartType} reference drawing with its model for me to "
               + $"learn from, or to use VELLAFEN's ASME or ISO defaults for {ask.PartType}.";
    }
}
