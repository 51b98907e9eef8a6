using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Model;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Limitations of one created drawing that the run cannot draw itself but
/// should not have to discover from the log: a flat pattern shown as its
/// <i>configuration</i> or as the folded part, <i>hole</i> callouts Auto
/// Insert did not give, title-block <i>cells</i> the profile held no value
/// for, <i>sheet-metal</i> requests not honoured, <i>overall sizes</i> asked
/// for, <i>parts-list rows</i> and their balloons, <i>dimension decimals</i>
/// that were not held, and <i>views</i> that crowded the sheet so their
/// placement is not verified.
/// </summary>
/// <remarks>
/// <para>
/// One value carries what was learned, and every place that distinguishes the
/// caveats asks the same question through <see cref="Says"/>.
/// </para>
/// <para>
/// Immutable: a request may ask for a caveat inside a batch that later fails,
/// and discarding the batch must discard this too.
/// </para>
/// </remarks>
public sealed record DrawingCaveats
{
    /// <summary>The opening the flat-pattern warnings report under.</summary>
    private const string FlatPatternTopic = "flat pattern:";

    /// <summary>The opening the crowding caveat reports under.</summary>
    private const string PlacementTopic = "placement:";

    /// <summary>Nothing learned so far.</summary>
    public static readonly DrawingCaveats None = new();

    /// <summary>
    /// The flat pattern was drawn as the configuration carrying flat-pattern
    /// geometry. Suppresses the run's own "flat pattern:" warnings (see
    /// <see cref="Says"/>).
    /// </summary>
    public bool FlatShownAsConfiguration { get; private init; }

    /// <summary>
    /// The flat pattern was shown as the folded part. Kept distinct from
    /// <see cref="FlatShownAsConfiguration"/> so the two are never filed
    /// under one another.
    /// </summary>
    public bool FlatShownFolded { get; private init; }

    /// <summary>
    /// Why the part carries no flat pattern a view could show, so no
    /// flat-pattern view was added.
    /// </summary>
    public FlatPatternAbsence? FlatPatternAbsent { get; private init; }

    /// <summary>
    /// The sheet was already too full for the requested views, so their
    /// placement is not verified.
    /// </summary>
    public bool ViewsCrowdTheSheet { get; private init; }

    /// <summary>
    /// The hole callout targets, each recording whether its holes were called
    /// out on the sheet.
    /// </summary>
    public IReadOnlyList<HoleCalloutTarget> HoleTargets { get; private init; } =
        Array.Empty<HoleCalloutTarget>();

    /// <summary>
    /// Title-block fields the profile carried no value for, so the sheet
    /// format's own sample text was left printed.
    /// </summary>
    public IReadOnlyList<string> TitleBlockNotPrinted { get; private init; } = Array.Empty<string>();

    /// <summary>
    /// Title-block <i>cells</i> the profile held no value for, so the
    /// template's own value may still print in them.
    /// </summary>
    /// <remarks>
    /// Classified separately from <see cref="TitleBlockNotPrinted"/>, which names
    /// fields of the template's own vocabulary.
    /// </remarks>
    public IReadOnlyList<string> TitleBlockSamplesLeft { get; private init; } = Array.Empty<string>();

    /// <summary>
    /// Parts-list columns the profile held no value for, so they print blank.
    /// </summary>
    public IReadOnlyList<string> TableColumnsLeftBlank { get; private init; } = Array.Empty<string>();

    /// <summary>
    /// Title-block values SolidWorks laid out outside their cells.
    /// </summary>
    public IReadOnlyList<string> TitleBlockOverruns { get; private init; } = Array.Empty<string>();

    /// <summary>
    /// Views that came out with no dimension on them, named by the view.
    /// </summary>
    public IReadOnlyList<UndimensionedView> ViewsLeftUndimensioned { get; private init; } =
        Array.Empty<UndimensionedView>();

    /// <summary>
    /// The sizes were left to the profile's title-block tolerance.
    /// </summary>
    public bool SizesLeftToTheTitleBlockTolerance { get; private init; }

    /// <summary>
    /// The sheet-metal requests the output did not honour.
    /// </summary>
    public SheetMetalShortfall SheetMetal { get; private init; } = SheetMetalShortfall.None;

    /// <summary>
    /// The overall sizes the drawing was asked to show.
    /// </summary>
    public OverallSizesWanted? OverallSizes { get; private init; }

    /// <summary>
    /// The parts-list placement the rows did not fit.
    /// </summary>
    public PartsListFit? PartsListUnfit { get; private init; }

    /// <summary>
    /// The rows the placed parts-list table reports.
    /// </summary>
    public IReadOnlyList<BomItem> PartsListItems { get; private init; } = Array.Empty<BomItem>();

    /// <summary>
    /// The number of holes across the targets that were not called out.
    /// </summary>
    public int HolesNotCalledOut =>
        HoleTargets.Where(target => !target.CalledOut).Sum(target => target.Holes);

    /// <summary>
    /// Linear dimensions, across every placed view, whose decimals did not
    /// hold the reference's.
    /// </summary>
    public int DimensionsOffTheReferenceDecimals { get; private init; }

    /// <summary>
    /// Whether <paramref name="warning"/> is one this value accounts for - that
    /// is, one <c>produce</c> carries by holding the caveat rather than by
    /// reporting it, so it must not be issued a second time.
    /// </summary>
    /// <remarks>
    /// This is the only place that knows how a caveat's warning is worded, and
    /// it asks <b>each</b> caveat whether it raised that wording: a warning is
    /// suppressed because the caveat <i>carries</i> it.
    /// </remarks>
    public bool Says(string warning)
    {
        // Only the configuration case suppresses flat-pattern warnings. A folded or absent flat
        // pattern never does, so those warnings still reach the report.
        if (FlatShownAsConfiguration && warning.StartsWith(FlatPatternTopic, StringComparison.Ordinal))
        {
            return true;
        }

        // Once crowding is held, every warning under the placement opening counts as covered. The
        // crowding caveat already says that placement is not verified.
        if (ViewsCrowdTheSheet && warning.StartsWith(PlacementTopic, StringComparison.Ordinal))
        {
            return true;
        }

        // This is a substring match, not a prefix match, so any warning that mentions the part's
        // overall sizes is covered once sizes were requested, whatever topic it reports under.
        if (OverallSizes is not null && warning.Contains("the part's overall", StringComparison.Ordinal))
        {
            return true;
        }

        // Both wordings are exact prefixes and must match the text the run emits character for
        // character. If either message is reworded without this check, the cells get reported
        // twice.
        return TitleBlockSamplesLeft.Count > 0
            && (warning.StartsWith(
                    "title block: these cells were left as the sheet format draws them and may still print the template's own value: ",
                    StringComparison.Ordinal)
                || warning.StartsWith(
                    "title block: SolidWorks kept the template's own value in these cells: ",
                    StringComparison.Ordinal));
    }

    /// <summary>
    /// Holds the fact that the flat pattern was shown as its configuration (so
    /// the caveat <c>produce</c> otherwise guesses is suppressed - see
    /// <see cref="Says"/>).
    /// </summary>
    public DrawingCaveats FlatDrawnAsConfiguration() => this with { FlatShownAsConfiguration = true };

    /// <summary>
    /// Holds the fact that the flat pattern was shown as its
    /// folded part.
    /// </summary>
    public DrawingCaveats FlatShowedTheFoldedPart() => this with { FlatShownFolded = true };

    /// <summary>
    /// Holds why the part has no flat pattern to show.
    /// </summary>
    public DrawingCaveats NoFlatPattern(FlatPatternAbsence absent) => this with { FlatPatternAbsent = absent };

    /// <summary>Holds the fact that the sheet was already too full.</summary>
    public DrawingCaveats ViewsCrowded() => this with { ViewsCrowdTheSheet = true };

    /// <summary>Holds hole callout targets, merged with those already held.</summary>
    public DrawingCaveats HoleCallouts(IEnumerable<HoleCalloutTarget> targets) => this with
    {
        // Deduplicated on diameter and axis: the same hole listed twice counts
        // once, and is called out if either listing was.
        HoleTargets = HoleTargets.Concat(targets)
            .GroupBy(target => (target.DiameterMm, target.Axis))
            .Select(same => same.First() with { CalledOut = same.Any(target => target.CalledOut) })
            .ToList(),
    };

    /// <summary>Holds title-block fields the profile left without a value.</summary>
    public DrawingCaveats NotPrinted(IEnumerable<string> fields) => this with
    {
        TitleBlockNotPrinted = TitleBlockNotPrinted.Concat(fields).Distinct(StringComparer.Ordinal).ToList(),
    };

    /// <summary>
    /// Holds the title-block cells left without a value.
    /// </summary>
    public DrawingCaveats SamplesLeftIn(IEnumerable<string> fields) => this with
    {
        TitleBlockSamplesLeft = TitleBlockSamplesLeft.Concat(fields).Distinct(StringComparer.Ordinal).ToList(),
    };

    /// <summary>Holds parts-list columns the profile held no value for.</summary>
    public DrawingCaveats ColumnsLeftBlank(IEnumerable<string> columns) => this with
    {
        TableColumnsLeftBlank = TableColumnsLeftBlank.Concat(columns).Distinct(StringComparer.Ordinal).ToList(),
    };

    /// <summary>Holds title-block values SolidWorks laid out outside their cells.</summary>
    public DrawingCaveats OverrunTheirCells(IEnumerable<string> values) => this with
    {
        TitleBlockOverruns = TitleBlockOverruns.Concat(values).Distinct(StringComparer.Ordinal).ToList(),
    };

    /// <summary>Holds linear-dimension decimals a view readback missed.</summary>
    public DrawingCaveats DecimalsNotHeld(int dimensions)
    {
        // Rejecting negatives keeps the total from ever shrinking, so a merge can only add to the
        // count of off-decimal dimensions.
        ArgumentOutOfRangeException.ThrowIfNegative(dimensions);
        // The count is added to, never replaced. For example, 3 held plus 2 from a later view
        // readback gives 5.
        return this with { DimensionsOffTheReferenceDecimals = DimensionsOffTheReferenceDecimals + dimensions };
    }

    /// <summary>Holds views that came out with no dimension at all.</summary>
    public DrawingCaveats LeftUndimensioned(IEnumerable<UndimensionedView> views) => this with
    {
        ViewsLeftUndimensioned = ViewsLeftUndimensioned.Concat(views).Distinct().ToList(),
    };

    /// <summary>
    /// Holds that the sizes were left to the profile's title-block tolerance.
    /// </summary>
    public DrawingCaveats LeftToTheTitleBlockTolerance() => this with
    {
        SizesLeftToTheTitleBlockTolerance = true,
    };

    /// <summary>
    /// Holds the unhonoured part of a sheet-metal request, together with
    /// anything already held.
    /// </summary>
    public DrawingCaveats SheetMetalLeft(SheetMetalShortfall shortfall) => this with
    {
        SheetMetal = SheetMetal.And(shortfall),
    };

    /// <summary>Holds the overall sizes the drawing should show.</summary>
    public DrawingCaveats WantsOverallSizes(OverallSizesWanted wanted) => this with
    {
        OverallSizes = wanted,
    };

    /// <summary>Holds the parts-list placement the rows did not fit.</summary>
    public DrawingCaveats PartsListDidNotFit(PartsListFit unfit) => this with { PartsListUnfit = unfit };

    /// <summary>Holds the rows the placed table reports.</summary>
    public DrawingCaveats ListsItems(IReadOnlyList<BomItem> items) => this with { PartsListItems = items };

    /// <summary>
    /// The <b>placed</b> parts-list rows with no balloon referring to them on
    /// the finished sheet. Empty when no rows are held, when the finished
    /// sheet is unknown or other sheets exist, and when any balloon's item
    /// number could not be read back.
    /// </summary>
    public IReadOnlyList<BomItem> ItemsWithoutBalloonsOn(DrawingLayoutSnapshot? finished)
    {
        // With no placed rows there is nothing a balloon could be missing for.
        if (PartsListItems.Count == 0)
        {
            // Returns the shared empty array, so repeated calls with no rows allocate nothing.
            return Array.Empty<BomItem>();
        }
        // Balloons are only checked when exactly one sheet exists. Balloons on other sheets could
        // refer to these rows, so any other result would be a guess.
        if (finished?.Sheet is not { OtherSheets.Count: 0 })
        {
            return Array.Empty<BomItem>();
        }
        // Every balloon's text is reduced to an item number, and a null means the number could not
        // be read.
        List<string?> named = finished.Notes
            .Where(note => note.IsBalloon)
            .Select(note => BomTableRows.ItemNumberIn(note.Text))
            .ToList();
        // A single unreadable balloon could be the one that covers some row. Reporting nothing is
        // preferred over flagging rows that may in fact be ballooned.
        if (named.Contains(null))
        {
            // This deliberately gives up on the whole check, not just the unreadable balloon.
            return Array.Empty<BomItem>();
        }
        // Only the item numbers that were read remain at this point, and the null check above
        // guarantees that all of them were read.
        return BomTableRows.NotCalledOut(PartsListItems, named.OfType<string>());
    }

    /// <summary>
    /// The requested overall sizes (<see cref="OverallSizes"/>) missing from
    /// the <b>finished</b> page as linear dimensions.
    /// <para>
    /// Empty whenever the sizes were not wanted, the finished sheet is unknown
    /// or other sheets exist, or nothing missing could be determined.
    /// </para>
    /// </summary>
    public IReadOnlyList<double> OverallSizesMissingOn(DrawingLayoutSnapshot? finished)
    {
        // The wanted sizes are read once, so the null test and the call below use the same value.
        OverallSizesWanted? wanted = OverallSizes;
        // This is assigned only inside the condition below and read only on the branch where it
        // was assigned.
        IReadOnlyList<double>? missing;
        // This requires the sizes to be wanted and the sheet to be the only one. The assignment
        // inside the condition runs only when both hold, so MissingOn is never called for a
        // multi-sheet drawing.
        if (wanted is not null && finished?.Sheet is { OtherSheets.Count: 0 }
            && (missing = wanted.MissingOn(finished.Dimensions)) is not null)
        {
            // MissingOn returning null means the gap could not be determined. In that case the
            // method falls through to an empty result rather than reporting every size as missing.
            return missing;
        }
        // An empty result covers all three cases at once: sizes not wanted, sheet unknown or
        // shared, and nothing determinable.
        return Array.Empty<double>();
    }

    /// <summary>
    /// The requested views still with no dimension <b>on the sheet</b>;
    /// without a finished sheet, every view in
    /// <see cref="ViewsLeftUndimensioned"/>.
    /// </summary>
    public IReadOnlyList<UndimensionedView> StillUndimensionedOn(DrawingLayoutSnapshot? finished) =>
        finished is null
            ? ViewsLeftUndimensioned
            : ViewsLeftUndimensioned
                .Where(view => !finished.Dimensions.Any(dimension =>
                    string.Equals(dimension.OwnerView, view.ViewName, StringComparison.Ordinal)))
                .ToList();

    /// <summary>
    /// <paramref name="other"/>'s caveats held alongside this one's - the
    /// combining step for a run that measured more than one page.
    /// </summary>
    public DrawingCaveats And(DrawingCaveats other)
    {
        // Null is rejected here, before any field is read, so a bad call fails at this point
        // rather than partway through the chain.
        ArgumentNullException.ThrowIfNull(other);
        // Each list and count merges through its own Holds method, so the chain inherits those
        // rules: hole targets regroup on diameter and axis, string lists stay ordinal-distinct,
        // and decimal counts add up. Single-value fields go through the with block instead, where
        // this value's own setting wins whenever both carry one.
        return HoleCallouts(other.HoleTargets)
            .NotPrinted(other.TitleBlockNotPrinted)
            .SamplesLeftIn(other.TitleBlockSamplesLeft)
            .DecimalsNotHeld(other.DimensionsOffTheReferenceDecimals)
            .LeftUndimensioned(other.ViewsLeftUndimensioned)
            .SheetMetalLeft(other.SheetMetal) with
            {
                FlatShownAsConfiguration = FlatShownAsConfiguration || other.FlatShownAsConfiguration,
                FlatShownFolded = FlatShownFolded || other.FlatShownFolded,
                FlatPatternAbsent = FlatPatternAbsent ?? other.FlatPatternAbsent,
                OverallSizes = OverallSizes ?? other.OverallSizes,
                PartsListUnfit = PartsListUnfit ?? other.PartsListUnfit,
                PartsListItems = PartsListItems.Count > 0 ? PartsListItems : other.PartsListItems,
                ViewsCrowdTheSheet = ViewsCrowdTheSheet || other.ViewsCrowdTheSheet,
                SizesLeftToTheTitleBlockTolerance =
                    SizesLeftToTheTitleBlockTolerance || other.SizesLeftToTheTitleBlockTolerance,
                TableColumnsLeftBlank = TableColumnsLeftBlank
                    .Concat(other.TableColumnsLeftBlank).Distinct(StringComparer.Ordinal).ToList(),
                TitleBlockOverruns = TitleBlockOverruns.Concat(other.TitleBlockOverruns)
                    .Distinct(StringComparer.Ordinal).ToList(),
            };
    }
}
