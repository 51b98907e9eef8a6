using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Learning;
using Vellafen.Shared;

namespace Vellafen.Drawings.Reference;

/// <summary>
/// What the server reads off a reference drawing, laid back into a standard learned from it.
/// A reading is laid in only where it is done and current, is of the same drawing, does not read the
/// part type otherwise than the learn did, and holds at least as many typed facts as the learn held.
/// </summary>
public static class ServerReadings
{
    /// <summary>
    /// the standard with the server's readings of its references laid in where they are worth using.
    /// Each reading weighed is recorded in <paramref name="said"/> with why it was used or not.
    /// </summary>
    public static CompanyDrawingStandard Over(CompanyDrawingStandard learned, string? fingerprint,
        StandardReadings? readings, ICollection<ServerReadingUse> said)
    {
        // Both are required even when readings is null, so a null said fails at once.
        ArgumentNullException.ThrowIfNull(learned);
        ArgumentNullException.ThrowIfNull(said);
        // Without readings the learned standard is returned as it is.
        if (readings is null) return learned;

        // Each pattern keeps its held form beside what was read, so order and count of source
        // patterns never change.
        var used = learned.SourcePatterns.Select(pattern => (Held: pattern,
            Read: DoneReadingOf(pattern, fingerprint, readings) is { } reading ? Used(pattern, reading, said) : null
        )).ToList();
        // Only when some reading was laid in is a new standard built; otherwise the same instance
        // is returned.
        return used.Any(pattern => pattern.Read is not null)
            ? learned.WithSourcePatterns(used.Select(pattern => pattern.Read ?? pattern.Held).ToList())
            : learned;
    }

    /// <summary>the reading the learn was shown of this pattern's reference, on the sheet it was taken from</summary>
    public static StoredReading? ReadingOf(ExtractedDrawingPattern pattern, StandardReadings? readings) =>
        readings?.Readings.FirstOrDefault(reading => DrawingFingerprintKey.Matches(reading.Fingerprint, pattern.Fingerprint)
            && string.Equals(reading.Sheet, pattern.Sheet?.Name, StringComparison.Ordinal)
            && reading.Extraction.IsCurrent);

    /// <summary>
    /// whether a pattern that did not fail wants its reference read again: its own extraction is not
    /// current and no current reading of it is held.
    /// </summary>
    public static bool AsksToBeReadAgain(ExtractedDrawingPattern pattern, StandardReadings? readings) =>
        !PatternAccumulator.IsFailed(pattern) && pattern.Extraction?.IsCurrent != true
            && ReadingOf(pattern, readings) is null;

    /// <summary>the number of distinct facts the reference extraction asks for that the pattern states a usable value of</summary>
    public static int TypedFacts(ExtractedDrawingPattern pattern) =>
        (pattern.Items ?? []).Where(item => ReferenceExtraction.AsksFor(item.Key)
                && item.StatedValues.Any(LearnedValues.IsUsable))
            .Select(item => item.Key.Trim().ToLowerInvariant()).Distinct(StringComparer.Ordinal).Count();

    /// <summary>the reading to lay in, when there is one worth laying in</summary>
    private static StoredReading? DoneReadingOf(ExtractedDrawingPattern pattern, string? fingerprint, StandardReadings? readings) =>
        !PatternAccumulator.IsFailed(pattern) && DrawingFingerprintKey.Matches(pattern.Fingerprint, fingerprint)
            && ReadingOf(pattern, readings) is { State: "done", Reading: not null } reading
            ? reading : null;

    /// <summary>
    /// the pattern with the server's reading laid in, or null if the reading holds no finding, reads the
    /// part type otherwise than the learn did, or holds fewer typed facts than the learn held. Either way
    /// the outcome is recorded in <paramref name="said"/>.
    /// </summary>
    private static ExtractedDrawingPattern? Used(ExtractedDrawingPattern pattern, StoredReading held, ICollection<ServerReadingUse> said)
    {
        // The stored reading is parsed the same way a learned pattern is, so both sides are
        // counted by the same rules.
        var reading = ExtractedPatternParser.Parse(held.Reading.ToJsonString());
        // A part type clash is checked before the fact count, so a richer reading of another part
        // type is still refused. An unsure verdict on either side never clashes.
        var problem = reading is { Items: { Count: > 0 } }
            ? Verdict(reading) is { } server && Verdict(pattern) is { } taught && server != taught
                ? $"it reads the drawing as {server} where the learn read it as {taught}"
            : TypedFacts(reading) >= TypedFacts(pattern)
                ? null : $"it holds {TypedFacts(reading)} facts the standard reads where the learn held {TypedFacts(pattern)}"
            : "it holds no finding";
        // Used readings record the extraction version as their reason; refused ones record the
        // problem.
        said.Add(new ServerReadingUse(pattern.Reference, pattern.Sheet?.Name, problem is null,
            problem ?? $"read again by {held.Extraction.Version}"));
        if (problem is not null) return null;

        // The held pattern is copied, not changed, so the learned standard stays as it was when
        // nothing is laid in.
        var used = pattern.Copy();
        used.Items = reading.Items;
        // A reading with no usability keeps the one the learn held.
        used.Usability = reading.Usability ?? pattern.Usability;
        used.Extraction = held.Extraction;
        return used;
    }

    /// <summary>the part type a reading settled, if it settled one</summary>
    private static string? Verdict(ExtractedDrawingPattern pattern) =>
        pattern.PartTypeVerdict?.Type is { } type and not "unsure" ? type : null;
}

/// <summary>
/// One reference's weighing of the server's reading: whether it was used, and why.
/// </summary>
public sealed record ServerReadingUse(string Reference, string? Sheet, bool Used, string Why);
