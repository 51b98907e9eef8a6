using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Reference.Ddm;
using Vellafen.FeatureEngine.Base;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Replica;

/// <summary>
/// The units a length is read in where the reference dimension carries none of its own:
/// its document's unit and fraction denominator.
/// </summary>
internal sealed record DimensionUnits(string? Unit, int? Denominator)
{
    /// <summary>A document that fixes none of this, which leaves every property the document's own.</summary>
    public static readonly DimensionUnits Document = new((string?)null, null);
}

/// <summary>The unit a created dimension is given of its own, with its fraction denominator where it has one.</summary>
internal sealed record DimensionUnitOverride(string Unit, int? Denominator, bool Angular);

/// <summary>
/// What is finished on one created drawing dimension: its drive, units, parentheses,
/// inspection frame, text, tolerance, shown value, value override, precision, position,
/// layer and visibility, each taken from the reference and read back. Whatever does not
/// take is recorded as a fault.
/// </summary>
internal static class ReplicaDimensionFinish
{
    /// <summary>The reference type SOLIDWORKS reports for an angle.</summary>
    private const string AngularType = "angular";

    /// <summary>How close to the reference's value, in mm, a created dimension must measure to say it kept it.</summary>
    private const double ValueToleranceMm = 0.05;

    /// <summary>How far, in metres, a dimension's text may sit from where it was placed and still count as placed there.</summary>
    private const double DimensionTextPlacedToleranceM = 1e-4; // 0.1 mm

    /// <summary>What separates the parts of a recorded fit.</summary>
    private const char FitSeparator = ',';

    /// <summary>The visibility state of a shown annotation.</summary>
    private const int Shown = 1;

    /// <summary>How close an override read back must be to the one written to count as taken.</summary>
    private const double SameOverride = 1e-9;

    /// <summary>
    /// The document's pair, read off the reference's document: where that document shows
    /// lengths as fractions, its linear unit and fraction denominator; otherwise nothing.
    /// </summary>
    public static DimensionUnits DocumentFallback(ReplicaContext context)
    {
        // Only a fractional document gives a pair; a decimal or unread setting leaves units to the
        // document.
        DdmDocument document = context.Reference.Document;
        if (ReplicaStyle.ReferenceInteger(document, swUserPreferenceIntegerValue_e.swUnitsLinearDecimalDisplay) != (int)swFractionDisplay_e.swFRACTION)
        {
            return DimensionUnits.Document;
        }
        // May be null where the reference did not record it, in which case the log line reads "1/"
        // with nothing after.
        int? denominator = ReplicaStyle.ReferenceInteger(
            document, swUserPreferenceIntegerValue_e.swUnitsLinearFractionDenominator);
        context.Log.Done("dimensions", "document units",
            $"each length dimension reads {document.LinearUnit} rounded to 1/{denominator}, as the reference's document does");
        return new DimensionUnits(document.LinearUnit, denominator);
    }

    public static void Apply(
        ReplicaContext context, IDisplayDimension display, DdmDimension reference,
        DimensionUnits units, string label)
    {
        var faults = new List<string>();
        DimensionKind? kind = ReplicaDimensions.KindOf(reference);

        // Before anything else: a dimension the drive gives up on is not finished.
        if (!ReplicaDimensionDrive.Keeps(context, display, reference, label, faults))
        {
            return;
        }
        // Recorded before finishing, so a dimension with faults is still registered under its
        // label; one given up by the drive is not.
        context.DrawnDimensions[ReplicaDimensions.Label(reference)] = display;

        // Units and text go first, so later steps such as precision and the shown value act on the
        // units the reference uses.
        Units(display, reference, units, label, faults);
        Parenthesis(display, reference, faults);
        Inspection(display, reference, faults);
        // Kept for the log note: the text wanted, not the text written, since only differing parts
        // are written.
        DimensionTextParts wanted = Text(context, display, reference, label, faults);
        Tolerance(context, display, reference, label, faults);
        ValueShown(display, reference, faults);
        ValueOverride(display, reference, faults);
        Precision(context, display, reference, label, faults);
        Position(display, reference, faults);
        if (display.GetAnnotation() is IAnnotation annotation)
        {
            ReplicaLayering.Apply(annotation, reference, faults);
            ReplicaLayering.Drawn(annotation, reference.DisplayData, faults);
            Visibility(annotation, reference, faults);
        }
        // Compared last, after every property that changes the printed text has been set.
        PrintedComparison printed = ReplicaPrintedText.Compare(context, display, reference);
        if (printed.Fault is { } unlikesThePrint)
        {
            faults.Add(unlikesThePrint);
        }
        // A printed kind is described by what it prints; any other kind, or one whose print was
        // not read, by its measured value.
        string reads = kind?.Printed == true && printed.Printed is { } wrote
            ? $"prints '{PrintedText.Normalised(wrote)}'"
            : Measured(display, reference);
        string note = $"{reads}{(wanted.Describe() is { Length: > 0 } text ? $"; text {text}" : "")}{(faults.Count == 0 ? "" : "; " + string.Join("; ", faults))}";
        // A kind that is not measured passes on faults alone; a measured or unknown kind must also
        // be within 0.05 mm of the reference's value.
        if ((kind?.Measured == false || Measures(display, reference)) && faults.Count == 0)
        {
            context.Log.Done(ReplicaDimensions.PhaseOf(reference), label, note);
        }
        else
        {
            context.Log.Approximate(ReplicaDimensions.PhaseOf(reference), label, note);
        }
    }

    /// <summary>The measured value as it would be stated: a length in mm, an angle in degrees, with the reference's beside it.</summary>
    private static string Measured(IDisplayDimension display, DdmDimension reference)
    {
        ComRead<double> value = CreatedDimension.Of(display).ValueM();
        string stated = value.IsMeasured
            ? Stated(UnitConvert.MetersToMm(value.Value), reference)
            : $"value unread ({value.Describe()})";
        // Both values go through Stated, so an angle reads in degrees on each side.
        return $"{stated}{(reference.SystemValueMm is { } wanted ? $" against the reference's {Stated(wanted, reference)}" : "")}";
    }

    /// <summary>Whether the drawing shows the reference's size, which is what a dimension is graded on.</summary>
    public static bool Measures(IDisplayDimension display, DdmDimension reference) =>
        Error(display, reference) <= ValueToleranceMm;

    /// <summary>The inverse of <see cref="Measures"/>, named where the reader asks the question the other way round.</summary>
    public static bool MeasuresSomethingElse(IDisplayDimension display, DdmDimension reference) =>
        !Measures(display, reference);

    /// <summary>Whether the created dimension measures zero, within the value tolerance.</summary>
    public static bool MeasuresZero(IDisplayDimension display)
    {
        ComRead<double> value = CreatedDimension.Of(display).ValueM();
        return value.IsMeasured && Math.Abs(UnitConvert.MetersToMm(value.Value)) <= ValueToleranceMm;
    }

    /// <summary>How far a created dimension is off, described the way the reference states its own size.</summary>
    public static string Off(IDisplayDimension display, DdmDimension reference) =>
        Stated(Error(display, reference), reference);

    /// <summary>
    /// An angle's system value is taken as radians written in the mm field; converting mm to metres
    /// first recovers radians, so 1000 reads as 57.296°.
    /// </summary>
    private static string Stated(double systemMm, DdmDimension reference) =>
        IsAngular(reference)
            ? $"{UnitConvert.RadiansToDegrees(UnitConvert.MmToMeters(systemMm)):0.###}°"
            : $"{systemMm:0.###} mm";

    /// <summary>How far what the dimension measures is from what the reference's states. Infinite where the dimension measures nothing or the reference reads nothing, so it never passes.</summary>
    public static double Error(IDisplayDimension display, DdmDimension reference) =>
        CreatedDimension.Of(display).ValueM() is { IsMeasured: true, Value: var value } && reference.SystemValueMm is { } wanted
            ? Math.Abs(UnitConvert.MetersToMm(value) - wanted)
            : double.PositiveInfinity;

    /// <summary>
    /// The unit a dimension is given: for an angle, its own angular unit where it does not
    /// use the document's; for a length, its own unit and fraction denominator where it
    /// does not use the document's and the unit is known, else the document's pair.
    /// <c>null</c> where there is no unit to set.
    /// </summary>
    internal static DimensionUnitOverride? UnitsFor(DdmDimension reference, DimensionUnits document)
    {
        // An angle takes only its own angular unit and never the document's pair, since that pair
        // is a length unit.
        if (IsAngular(reference))
        {
            bool? document_ = reference.Protocol?.UsesDocumentUnits;
            return document_ == false && reference.Protocol?.AngleUnit is { } unit
                ? new DimensionUnitOverride(unit, null, Angular: true)
                : null;
        }
        DimensionProtocol? protocol = reference.Protocol;
        // Here the denominator variable holds what LengthUnit returns for the unit name and serves
        // only as a known-unit test; the real denominator is picked below.
        int? denominator = protocol?.UsesDocumentUnits == false
            ? LinearUnitVocabulary.LengthUnit(protocol.LinearUnit)
            : null;
        string? unit0 = denominator is not null ? protocol!.LinearUnit : document.Unit;
        // A known unit uses the protocol's denominator only where it rounds to a fraction;
        // otherwise the document's, which may itself be null.
        int? denominator0 = denominator is not null
            ? (protocol!.RoundsToFraction == true ? protocol.FractionDenominator : null)
            : document.Denominator;
        // Null where neither the reference nor the document gives a unit, so nothing is written.
        return unit0 is not null ? new DimensionUnitOverride(unit0, denominator0, Angular: false) : null;
    }

    /// <summary>Sets the dimension's own units where there are any to set.</summary>
    private static void Units(IDisplayDimension display, DdmDimension reference, DimensionUnits document, string label, List<string> faults)
    {
        DimensionUnitOverride? wanted = UnitsFor(reference, document);
        if (wanted is null)
        {
            return;
        }
        DrawingEditResult result = wanted.Angular
            ? DrawingDimensionEditOps.SetAngleUnit("replica", display, label, wanted.Unit)
            : DrawingDimensionEditOps.SetUnits("replica", display, label, wanted.Unit, wanted.Denominator);
        if (!result.Success)
        {
            faults.Add(result.Message ?? "the unit override was refused");
        }
    }

    private static bool IsAngular(DdmDimension reference) =>
        string.Equals(reference.Type, AngularType, StringComparison.OrdinalIgnoreCase);

    private static void Visibility(IAnnotation annotation, DdmDimension reference, List<string> faults)
    {
        // A reference visibility that maps to no state leaves the annotation as it is.
        if (DrawingReadVocabulary.AnnotationVisibilityState(reference.Visible) is not { } visible
            || annotation.Visible == visible)
        {
            return;
        }
        annotation.Visible = visible;
        // Read back because the write can be refused.
        if (annotation.Visible != visible)
        {
            faults.Add(visible == Shown ? "it stays hidden where the reference's is shown" : "it stays shown where the reference's is hidden");
        }
    }

    private static void Parenthesis(IDisplayDimension display, DdmDimension reference, List<string> faults)
    {
        if (reference.ShowParenthesis is not { } wanted || display.ShowParenthesis == wanted)
        {
            return;
        }
        display.ShowParenthesis = wanted;
        if (display.ShowParenthesis != wanted)
        {
            faults.Add($"parentheses stay {(wanted ? "hidden" : "shown")}");
        }
    }

    private static void Inspection(IDisplayDimension display, DdmDimension reference, List<string> faults)
    {
        if (reference.Inspection is not { } wanted || display.Inspection == wanted)
        {
            return;
        }
        display.Inspection = wanted;
        if (display.Inspection != wanted)
        {
            faults.Add($"its inspection frame stays {(wanted ? "absent" : "drawn")}");
        }
    }

    /// <summary>
    /// Prefix, suffix and the above-or-below callout text, written only where they differ
    /// from what the dimension holds. A hole callout's text is left as it is.
    /// </summary>
    private static DimensionTextParts Text(ReplicaContext context, IDisplayDimension display, DdmDimension reference, string label, List<string> faults)
    {
        // Hole callouts carry text generated from the hole, so nothing is written to them.
        if (reference.IsHoleCallout == true)
        {
            return DimensionTextParts.None;
        }
        // The lower line is written first; when its write is refused, the line is carried in the
        // wanted parts so the main text write can place it.
        DimensionTextParts wanted = Lower(context, display, ReplicaDimensionText.Parts(reference), label);
        // Only parts that differ from the held text are written, so a matching dimension goes
        // untouched.
        DimensionTextParts owed = wanted.Beyond(Held(display));
        if (!owed.WritesText)
        {
            return wanted;
        }
        DrawingEditResult result = DrawingDimensionEditOps.SetText(context.Doc, display, label, owed.Prefix, owed.Suffix, owed.Above, owed.Below);
        if (!result.Success)
        {
            faults.Add(result.Message ?? "the dimension text was refused");
        }
        // The text edit works through selection; clearing it keeps later edits from acting on a
        // left-over selection.
        context.Doc.ClearSelection2(true);
        return wanted;
    }

    /// <summary>
    /// Writes the lower text line where it differs from the dimension's; where the write
    /// is refused, the line is carried with the rest of the text instead.
    /// </summary>
    private static DimensionTextParts Lower(ReplicaContext context, IDisplayDimension display, DimensionTextParts wanted, string label)
    {
        if (wanted.Lower is not { } line || !wanted.WritesLowerOver(DrawingDimensionEditOps.LowerText(display)))
        {
            return wanted;
        }
        DrawingEditResult result = DrawingDimensionEditOps.SetLowerText(context.Doc, display, label, line);
        context.Doc.ClearSelection2(true);
        return result.Success ? wanted : wanted.LowerUnderTheText();
    }

    /// <summary>What the dimension's text parts show, so only the ones that differ are written.</summary>
    private static DimensionTextParts Held(IDisplayDimension display) => new(
        DrawingDimensionEditOps.TextPart(display, swDimensionTextParts_e.swDimensionTextPrefix),
        DrawingDimensionEditOps.TextPart(display, swDimensionTextParts_e.swDimensionTextSuffix),
        DrawingDimensionEditOps.TextPart(display, swDimensionTextParts_e.swDimensionTextCalloutAbove),
        DrawingDimensionEditOps.TextPart(display, swDimensionTextParts_e.swDimensionTextCalloutBelow));

    /// <summary>
    /// Writes the reference's tolerance through the stated protocol. A tolerance kind that
    /// is not known, or one on an angle, is recorded as not written.
    /// </summary>
    private static void Tolerance(ReplicaContext context, IDisplayDimension display, DdmDimension reference, string label, List<string> faults)
    {
        string? type = Supplied.Text(reference.Protocol?.ToleranceType);
        string? kind = DrawingDimensionToleranceKinds.Named(type);
        if (kind is null)
        {
            if (type is not null)
            {
                // An unknown kind is named along with its fit, so the fault states what was left
                // unwritten.
                faults.Add($"its {type} tolerance{Fit(reference.Protocol)} is not replicated");
            }
            return;
        }
        // A known kind of "none" matches a dimension with no tolerance, so nothing is written or
        // recorded.
        if (kind == "none")
        {
            return;
        }
        if (IsAngular(reference))
        {
            faults.Add($"its {kind} angular tolerance is not written, since the tolerance editor takes lengths");
            return;
        }

        // Min and max are asserted non-null; a known kind is assumed to come with both bounds.
        DrawingEditResult result = DrawingDimensionEditOps.SetTolerance(
            context.Doc, display, label, kind, reference.Protocol!.ToleranceMin!, reference.Protocol.ToleranceMax!, precision: null);
        if (!result.Success)
        {
            faults.Add(result.Message ?? $"the {kind} tolerance was refused");
        }
        context.Doc.ClearSelection2(true);
    }

    /// <summary>The fit the protocol recorded with the kind, named where it is not replicated.</summary>
    private static string Fit(DimensionProtocol? protocol) =>
        protocol?.ToleranceFit?.Split(FitSeparator).Any(part => part.Text() is not null) == true
            ? $" ({protocol.ToleranceFit})"
            : "";

    /// <summary>
    /// Whether the value is shown, where the reference's dimension states it. Only a
    /// difference is written, and the result is read back.
    /// </summary>
    private static void ValueShown(IDisplayDimension display, DdmDimension reference, List<string> faults)
    {
        if (reference.ShowsValue is not { } wanted)
        {
            return;
        }
        // The read is only attempted, so a failing read is recorded as a fault rather than thrown.
        ComRead<bool> shown = ComRead.Attempt(
            "IDisplayDimension.ShowDimensionValue",
            () =>
            {
                // Written only when it differs, then read back either way so a refused write shows
                // as a mismatch.
                if (display.ShowDimensionValue != wanted)
                {
                    display.ShowDimensionValue = wanted;
                }
                return display.ShowDimensionValue;
            });
        if (shown.OrNull() != wanted)
        {
            faults.Add($"its value stays {(wanted ? "hidden" : "shown")}{(shown.IsMeasured ? "" : $" ({shown.Describe()})")}");
        }
    }

    /// <summary>Writes the reference's value override where its dimension stated one, and reads it back.</summary>
    private static void ValueOverride(IDisplayDimension display, DdmDimension reference, List<string> faults)
    {
        if (reference.OverrideValue is not { } wanted)
        {
            return;
        }
        // NaN means the override was refused or not turned on; NaN compares unequal to every
        // value, so it always records a fault.
        double? taken = ComRead.Attempt(
            "IDisplayDimension.SetOverride",
            () => display.SetOverride(true, wanted) && display.GetOverride() ? display.GetOverrideValue() : double.NaN).OrNull();
        // Compared within 1e-9, since reading the value back may not return exactly the double
        // that was written.
        if (taken is { } overriden && Math.Abs(overriden - wanted) <= SameOverride)
        {
            return;
        }
        faults.Add($"its value is not overridden with the reference's {wanted:0.###}");
    }

    /// <summary>Writes the reference's decimal places: the primary value's and the tolerance's, where it states either.</summary>
    private static void Precision(ReplicaContext context, IDisplayDimension display, DdmDimension reference, string label, List<string> faults)
    {
        // Hole callouts are left as they are.
        if (reference.IsHoleCallout == true || reference.Protocol is not { } protocol
            || protocol.PrimaryPrecision is null && protocol.TolerancePrecision is null)
        {
            return;
        }
        DrawingEditResult result = DrawingDimensionEditOps.SetPrecision(context.Doc, display, label, protocol.PrimaryPrecision, protocol.TolerancePrecision);
        if (!result.Success)
        {
            faults.Add(result.Message ?? "its own decimal places were refused");
        }
        context.Doc.ClearSelection2(true);
    }

    /// <summary>Where the text lands: placed at the reference's position and read back.</summary>
    private static void Position(IDisplayDimension display, DdmDimension reference, List<string> faults)
    {
        // Only x and y are used; the position is set with z at 0 and compared within 0.1 mm on
        // each axis.
        if (reference.PositionM is not { Length: >= 2 } where
            || display.GetAnnotation() is not IAnnotation annotation)
        {
            return;
        }
        bool taken = annotation.SetPosition2(where[0], where[1], 0);
        double[]? placed = annotation.GetPosition() as double[];
        if (taken && placed is { Length: >= 2 }
            && Math.Abs(placed[0] - where[0]) <= DimensionTextPlacedToleranceM
            && Math.Abs(placed[1] - where[1]) <= DimensionTextPlacedToleranceM)
        {
            return;
        }
        faults.Add($"text sits at {(placed is { Length: >= 2 } got ? $"({got[0]:0.####}, {got[1]:0.####})" : "an unread position")} " +
            $"not ({where[0]:0.####}, {where[1]:0.####})");
    }
}
