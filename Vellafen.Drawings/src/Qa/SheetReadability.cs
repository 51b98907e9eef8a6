namespace Vellafen.Drawings.Qa;

using Contracts;
using Contracts.Ddm;
using Gates;

/// <summary>
/// How legible a laid-out sheet is, as one number — the common currency layout moves and
/// view selection compare.
///
/// <para>The weight sums:</para>
/// <list type="bullet">
/// <item><description>each text finding, weighted by what it is worth (see
/// <see cref="ReadabilityWeights"/>) rather than counted raw;</description></item>
/// <item><description>each label on the unread margin;</description></item>
/// <item><description>each dimension quoting <em>past</em> its own row;</description></item>
/// <item><description>each table placement issue on the sheet;</description></item>
/// <item><description>how far the sheet's views fall short of legible.</description></item>
/// </list>
/// </summary>
public sealed record SheetReadability
{
    /// <param name="Weight">The sheet's weight, from the terms above; nought is the bare sheet.</param>
    /// <param name="Collisions">The collision findings, each with its weight — a module laying a move over a sheet needs more than the tally.</param>
    /// <param name="Pairs">The informational pairs.</param>
    public SheetReadability(
        int Weight,
        IReadOnlyDictionary<string, PairWeight> Collisions,
        IReadOnlyDictionary<string, PairWeight> Pairs)
    {
        this.Weight = Weight;
        this.Collisions = Collisions;
        this.Pairs = Pairs;
    }

    /// <summary>The sheet's weight, from the terms above; nought is the bare sheet.</summary>
    public int Weight { get; init; }

    /// <summary>
    /// The collision findings on this sheet. A module laying a view over a sheet needs the
    /// identities and not just the tally, so a move that clears one collision by causing a
    /// <i>different</i> one does not read as progress.
    /// </summary>
    public IReadOnlyDictionary<string, PairWeight> Collisions { get; init; }

    /// <summary>The informational pairs on this sheet.</summary>
    public IReadOnlyDictionary<string, PairWeight> Pairs { get; init; }

    /// <summary>Layout issue codes that count as a table laid where it should not be.</summary>
    private static readonly IReadOnlySet<string> TableFindings = new HashSet<string>(StringComparer.Ordinal)
    {
        "table_off_sheet",
        "table_outside_safe_area",
        "bom_overlaps_title_block",
        "view_overlaps_table",
    }.ToReadOnlySet();

    /// <summary>
    /// Scores one laid-out sheet of a document: the <see cref="Weight"/> sum above and the
    /// <see cref="Collisions"/> and <see cref="Pairs"/> that moves are compared by.
    /// </summary>
    /// <param name="ddm">The document model the snapshot was laid out from; <see langword="null"/>
    /// when the model could not be authored, in which case there is nothing to measure against.</param>
    /// <param name="sheet">The sheet to score.</param>
    public static SheetReadability? Of(DrawingDocumentModel? ddm, DrawingLayoutSnapshot sheet)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        // Null rather than a score, so a caller cannot mistake an unauthored model for a sheet of
        // weight zero.
        if (ddm is null)
            return null;

        // One walk of the text for every reader below.
        var text = TextField.Of(ddm, null);
        // Listed once because the findings are read three times: for the sum, the collisions and
        // the pairs.
        var findings = text.Findings().ToList();
        var readability =
            findings.Sum(finding => ReadabilityWeights.Of(finding.Code))
            + text.Placed.Count(text.InTheUnreadMargin) * 4
            + DimensionFloats.SeatsOf(ddm).Count(seat => seat.PastItsRow > 0d) * 2
            + sheet.Issues.Count(issue => TableFindings.Contains(issue.Code)) * 4
            + ViewCoverage.PercentShortOfLegible(sheet);

        return new SheetReadability(
            readability,
            ReadabilityWeights.CollisionsAmong(findings),
            ReadabilityWeights.PairsAmong(findings));
    }

    /// <summary>
    /// The collisions on this sheet that are heavier than on <paramref name="before"/>'s, matched
    /// by identity: an empty result means the sheet acquired no collision, and a non-empty one
    /// names the findings it acquired.
    /// </summary>
    public IReadOnlySet<string> CollidesAnewSince(SheetReadability before)
    {
        ArgumentNullException.ThrowIfNull(before);
        return ReadabilityWeights.HeavierIn(Collisions, before.Collisions);
    }

    /// <summary>
    /// The informational pairs this sheet has that <paramref name="before"/> did not, or
    /// weighs heavier: the sum alone cannot show one finding clearing while another worth no
    /// more appears.
    /// </summary>
    public IReadOnlySet<string> WorsenedSince(SheetReadability before)
    {
        ArgumentNullException.ThrowIfNull(before);
        return ReadabilityWeights.HeavierIn(Pairs, before.Pairs);
    }

    /// <summary>
    /// True only when this sheet's weight is smaller <i>and</i> no pair has grown — the rule for a
    /// step's improvement, held as one definition instead of restated by every caller.
    /// </summary>
    /// <param name="before">The sheet as the step found it.</param>
    public bool ReadsBetterThan(SheetReadability before) =>
        Weight < before.Weight && WorsenedSince(before).Count == 0;

    /// <summary>
    /// True when this sheet is no heavier than <paramref name="before"/> and has acquired no
    /// collision that sheet did not have — the condition under which a move is kept even without
    /// a strict improvement.
    /// </summary>
    /// <param name="before">The sheet as the step found it.</param>
    public bool ReadsNoWorseThan(SheetReadability before) =>
        Weight <= before.Weight && CollidesAnewSince(before).Count == 0;

    /// <summary>Splits the score into its weight, collisions and pairs.</summary>
    public void Deconstruct(
        out int Weight,
        out IReadOnlyDictionary<string, PairWeight> Collisions,
        out IReadOnlyDictionary<string, PairWeight> Pairs)
    {
        Weight = this.Weight;
        Collisions = this.Collisions;
        Pairs = this.Pairs;
    }
}
