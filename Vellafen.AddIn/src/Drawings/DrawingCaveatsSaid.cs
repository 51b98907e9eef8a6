using Newtonsoft.Json.Linq;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// What a finished drawing falls short of the reference on, said as the chat's last
/// closing line. Every line names a concrete piece of the result and how to fix it,
/// in the generated-answer contract's voice: short, plain sentences.
/// </summary>
internal static class DrawingCaveatsSaid
{
    private const string ListSeparator = ", ";

    /// <summary>
    /// One manual release check the reference still asks for, from the draft decision
    /// that raised it.
    /// </summary>
    public static LocalizedText ReleaseCheck(string check) => new(
        "drawings.releaseCheck",
        "To check: " + check,
        new JObject { ["reason"] = check });

    /// <summary>
    /// The caveat lines, in a fixed order. <paramref name="sheetFindingsSaid"/> drops the
    /// overlap line when the exact geometric findings already report the crowding in the
    /// same sentence of the same answer. <paramref name="finished"/> names the drawing as
    /// it stands, whose composition overrides the plan's: the lines then speak of the one
    /// result, not of what the run meant to produce.
    /// </summary>
    public static IEnumerable<LocalizedText> Of(
        DrawingCaveats caveats,
        bool sheetFindingsSaid,
        DrawingLayoutSnapshot? finished = null)
    {
        // The lines are yielded in a fixed order; callers can rely on flat-pattern lines coming
        // first and balloon lines last.
        if (caveats.FlatShownAsConfiguration)
        {
            yield return new LocalizedText(
                "drawings.flatShownAsConfiguration",
                "The flat pattern shows the part’s flat configuration, not a flat-pattern view. Check its bend lines and bend notes before release.");
        }

        if (caveats.FlatShownFolded)
        {
            yield return new LocalizedText(
                "drawings.flatShownFolded",
                "The flat pattern was left off: SolidWorks drew the part folded, not flat. Check the part’s flat pattern in SolidWorks.");
        }

        // A present absence record always yields a line; whether it names a mirror source is
        // decided in NoFlatPattern.
        if (caveats.FlatPatternAbsent is { } absent)
        {
            yield return NoFlatPattern(absent);
        }

        // The crowding sentence is skipped when the geometric findings already said it, so one
        // answer never says it twice.
        if (caveats.ViewsCrowdTheSheet && sheetFindingsSaid is false)
        {
            yield return new LocalizedText(
                "drawings.viewsCrowdTheSheet",
                "Some views overlap, sit too close or cross the border or title block. Separate them in SolidWorks before release.");
        }

        // Zero or a negative count says nothing; exactly 1 takes the singular sentence.
        var undimensioned = caveats.HolesNotCalledOut;
        if (undimensioned > 0)
        {
            yield return new LocalizedText(
                "drawings.holesNotCalledOut",
                undimensioned == 1
                    ? "1 hole has no callout. Check it before release."
                    : $"{undimensioned} holes have no callout. Check them before release.",
                new JObject { ["count"] = undimensioned });
        }

        // Each list-valued caveat speaks only when it holds at least one field, so an empty list
        // adds no line.
        if (caveats.TitleBlockNotPrinted.Count > 0)
        {
            yield return Naming("drawings.titleBlockNotPrinted", caveats.TitleBlockNotPrinted,
                fields => "The sheet format has no cell for " + fields + ", so these values are stored on the drawing but not printed.");
        }

        if (caveats.TitleBlockSamplesLeft.Count > 0)
        {
            yield return Naming("drawings.titleBlockSampleLeft", caveats.TitleBlockSamplesLeft,
                fields => "The title block may still print the template’s own value for " + fields + ", not this part’s. Correct it before release.");
        }

        if (caveats.TableColumnsLeftBlank.Count > 0)
        {
            yield return Naming("drawings.tableColumnsLeftBlank", caveats.TableColumnsLeftBlank,
                fields => "The reference’s table was carried with its headings, but this part gives no value for " + fields + ", so those cells were left blank. Fill them in before release.");
        }

        if (caveats.TitleBlockOverruns.Count > 0)
        {
            yield return Naming("drawings.titleBlockValueOverruns", caveats.TitleBlockOverruns,
                fields => "Even at the smallest text your sheet format prints, the title block cannot fit " + fields + " in its cells. Shorten that text before release.");
        }

        // Same singular/plural split as the hole count; the count also goes into the arguments for
        // localization.
        var mismatched = caveats.DimensionsOffTheReferenceDecimals;
        if (mismatched > 0)
        {
            yield return new LocalizedText(
                "drawings.decimalsNotHeld",
                mismatched == 1
                    ? "1 dimension prints a different number of decimals than your reference. Check it before release."
                    : $"{mismatched} dimensions print a different number of decimals than your reference. Check them before release.",
                new JObject { ["count"] = mismatched });
        }

        // Runs before the sheet-metal checks so the flat-pattern view can be dropped here when the
        // bend-line line below will cover it.
        var left = StillUndimensioned(caveats, finished);
        if (left is { Count: > 0 })
        {
            yield return new LocalizedText(
                "drawings.viewsLeftUndimensioned",
                "The reference dimensions these views, but this drawing has no dimension on them: " +
                GeneratedAnswerWords.ListedViews(left.Select(view => view.Kind)) + ". Dimension them in SolidWorks before release.",
                new JObject { ["viewKinds"] = new JArray(left.Select(view => view.Kind)) });
        }

        if (caveats.SizesLeftToTheTitleBlockTolerance)
        {
            yield return new LocalizedText(
                "drawings.sizesLeftToTheTitleBlockTolerance",
                "Some overall sizes carry no ± here: the reference does not tolerance sizes like them the same way, so the title-block tolerance applies. Check them before release.");
        }

        // Fires only when some bend line lacks a dimension; with 2 of 5 missing it reads "2 of 5
        // here have none".
        if (caveats.SheetMetal is { BendLinesMissing: > 0 } fold)
        {
            yield return new LocalizedText(
                "drawings.bendLinesUndimensioned",
                fold.BendLinesMissing == 1
                    ? $"Your reference dimensions the bend lines on its flat pattern; 1 of {fold.BendLinesTotal} here has none. " +
                      "Dimension it in SolidWorks before release."
                    : $"Your reference dimensions the bend lines on its flat pattern; {fold.BendLinesMissing} of {fold.BendLinesTotal} here have none. " +
                      "Dimension them in SolidWorks before release.",
                new JObject { ["count"] = fold.BendLinesMissing, ["total"] = fold.BendLinesTotal });
        }

        // Reads SheetMetal without the null test the bend-line check uses, so this line relies on
        // SheetMetal being set whenever caveats reach here.
        if (caveats.SheetMetal.ThicknessMissing)
        {
            yield return new LocalizedText(
                "drawings.thicknessUndimensioned",
                "Your reference states the sheet thickness; this drawing does not. Add it in SolidWorks before release.");
        }

        // Needs both the wanted sizes and a non-empty missing list measured against the finished
        // drawing; with no finished drawing the caveats decide what counts as missing.
        if (caveats.OverallSizes is { } wanted && caveats.OverallSizesMissingOn(finished) is { Count: > 0 } sizesMissing)
        {
            // Every size is given in the unit the caveats ask for, printed the way the finished
            // sheet's units would print it.
            yield return OverallSizesUndimensioned(sizesMissing
                .Select(size => Sized(size, wanted.Unit, finished?.Units)).ToList());
        }

        if (caveats.PartsListUnfit is { } unfit)
        {
            yield return PartsListUnfit(unfit);
        }

        // Measured against the finished drawing, so balloons dropped after planning still surface
        // here.
        if (caveats.ItemsWithoutBalloonsOn(finished) is { Count: > 0 } unballooned)
        {
            yield return ItemsWithoutBalloons(unballooned.Select(item => item.Named).ToList());
        }
    }

    /// <summary>
    /// The table that did not hold, in the wanted kind's own name and its rows' words: a
    /// drawing tabled beyond the sheet's reach is not the absent parts list other callers
    /// describe, and a warning that turns a written table into a dropped one is a mislead.
    /// </summary>
    private static LocalizedText PartsListUnfit(PartsListFit unfit)
    {
        // A drawn but shortened table is described by its wanted kind; only a table not drawn at
        // all is called a parts list left off with its balloons.
        if (unfit.Drawn is not null)
        {
            return new LocalizedText(
                "drawings.partsListShortened",
                $"The {ListOfKind(unfit.Wanted)} ({unfit.Rows} items) does not fit the {unfit.SheetSize} sheet, " +
                "even at the smallest legible text, so it lists the top-level items only.",
                new JObject { ["kind"] = unfit.Wanted, ["count"] = unfit.Rows, ["size"] = unfit.SheetSize });
        }

        return new LocalizedText(
            "drawings.partsListLeftOff",
            $"The parts list ({unfit.Rows} items) does not fit the {unfit.SheetSize} sheet, even at the smallest legible text, " +
            "so it and its balloons were left off. Ask for a larger sheet to include them.",
            new JObject { ["count"] = unfit.Rows, ["size"] = unfit.SheetSize });
    }

    /// <summary>
    /// An indented kind gets its own wording; any other kind is its words plus "list".
    /// </summary>
    private static string ListOfKind(string kind) =>
        BomKinds.Is(kind, "indented") ? "indented parts list" : BomKinds.Words(kind) + " list";

    /// <summary>
    /// The released drawing's own items no view reaches, named in its list's order: the
    /// guard that keeps a shortened list, a hidden component or a window-drawn balloon from
    /// leaving a parts list whose released copy has quietly lost an item.
    /// </summary>
    private static LocalizedText ItemsWithoutBalloons(List<string> items) => new(
        "drawings.itemsWithoutBalloons",
        items.Count == 1
            ? "Item " + items[0] + " of the parts list has no balloon on this drawing. Add it in SolidWorks before release."
            : "Items " + string.Join(ListSeparator, items) + " of the parts list have no balloon on this drawing. Add them in SolidWorks before release.",
        new JObject { ["parts"] = new JArray(items) });

    private static LocalizedText OverallSizesUndimensioned(List<string> sizes) => new(
        "drawings.overallSizesUndimensioned",
        sizes.Count == 1
            ? "The part’s overall size " + sizes[0] + " has no dimension on this drawing. Add it in SolidWorks before release."
            : "The part’s overall sizes " + string.Join(ListSeparator, sizes) + " have no dimension on this drawing. Add them in SolidWorks before release.",
        new JObject { ["sizes"] = new JArray(sizes) });

    /// <summary>
    /// One named size as the printed sheet reads it, stated in the unit the caller asked in
    /// and followed by that unit's token.
    /// </summary>
    private static string Sized(double mm, LinearUnitKind unit, Vellafen.Drawings.Contracts.DocumentUnitState? sheet)
    {
        // The stated unit decides both the printed number and the token that follows it.
        var stated = LinearUnitVocabulary.Stated(unit);
        var printed = PrintedLength.OnTheSheet(sheet, stated);
        // Sizes come in as millimetres and are converted here, so a 25.4 mm size asked in inches
        // reads as one inch in the sheet's own formatting.
        var sized = printed.Of(mm, stated);
        return sized + " " + LinearUnitVocabulary.Token(stated);
    }

    /// <summary>
    /// The views the run dimensioned still bare inside the finished drawing, less the flat
    /// pattern when the bend lines went unstated, since that line already speaks for it.
    /// </summary>
    private static IReadOnlyList<UndimensionedView>? StillUndimensioned(DrawingCaveats caveats, DrawingLayoutSnapshot? finished) =>
        caveats.StillUndimensionedOn(finished)
            .Where(view => caveats.SheetMetal.BendLinesMissing == 0
                           || DrawingViewKinds.Is(view.Kind, "flat_pattern") is false)
            .ToList();

    /// <summary>
    /// Each field is wrapped in backticks for the sentence but kept bare in the arguments, so "Rev"
    /// and "Date" read "`Rev`, `Date`".
    /// </summary>
    private static LocalizedText Naming(string code, IReadOnlyList<string> fields, Func<string, string> sentence) => new(
        code,
        sentence(string.Join(ListSeparator, fields.Select(field => "`" + field + "`"))),
        new JObject { ["fields"] = new JArray(fields) });

    /// <summary>
    /// A mirrored part names the part it mirrors, so the user knows which model carries the
    /// geometry.
    /// </summary>
    private static LocalizedText NoFlatPattern(FlatPatternAbsence absent) => absent.MirrorOf is null
        ? new LocalizedText(
            "drawings.noFlatPattern",
            "No flat pattern: this part has no sheet-metal feature to unfold.")
        : new LocalizedText(
            "drawings.noFlatPatternMirrored",
            "No flat pattern: this part mirrors `" + absent.MirrorOf + "` and has no sheet-metal feature to unfold.",
            new JObject { ["model"] = absent.MirrorOf });
}
