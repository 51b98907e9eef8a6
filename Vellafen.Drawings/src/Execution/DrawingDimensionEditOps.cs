using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Model;
using Vellafen.Drawings.Reference;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// The operations the dimension-edit verbs use to change a drawing dimension in SolidWorks.
///
/// <para>A dimension's tolerance is set through a single
/// <c>IModelDocExtension.EditDimensionProperties</c> call. That call also takes the dimension's
/// text parts, so the current ones are read and passed back unchanged.</para>
///
/// <para><b>Write-and-read.</b> Each write is <i>followed</i> by a read of the field it wrote, and
/// any write or read that throws is reported as a fault on the path that made it. Requests that can
/// be refused are checked before the dimension is selected.</para>
/// </summary>
public static class DrawingDimensionEditOps
{
    /// <summary>
    /// The precision value that means "leave the decimal places unchanged".
    /// </summary>
    public const int UnchangedPrecision = -1;

    /// <summary>
    /// <c>true</c>, so a tolerance edit keeps the document's arrow settings.
    /// </summary>
    private const bool UseDocumentArrows = true;

    private const bool ShowDimensionValue = true;

    private const bool CenterDimensionText = false;

    private const int ArrowsInside = 0;

    private const int UnchangedArrowStyle = 0;

    /// <summary><c>SetText</c>'s clear-a-part value — the empty string.</summary>
    private const string NoText = "";

    private const string LowerTextPart = "text below the dimension line";

    private const string CalloutDefinitionPart = "callout definition";

    /// <summary>The text part that holds a hole callout's definition.</summary>
    private const int CalloutDefinitionTextPart = 5;

    /// <summary>SolidWorks stores drawing lengths in metres; the vocabulary speaks in millimetres.</summary>
    private const double MillimetresPerMetre = 1000.0;

    /// <summary><c>SetUnits(bUseDocDisplay:)</c>'s "override the document" value.</summary>
    private const bool DoNotUseDocumentUnits = false;

    private const int DecimalDenominator = 1;

    /// <summary>The line break a typed text part uses.</summary>
    internal const string TypedLineBreak = "\n";

    /// <summary>
    /// Makes the dimension report the requested tolerance. The tolerance type is read back afterwards
    /// so the caller hears the classification SolidWorks reports, not the one it asked for.
    /// </summary>
    public static DrawingEditResult SetTolerance(
        IModelDoc2 drawingModelDoc, IDisplayDimension display, string dimensionLabel,
        string? toleranceKind, double? minMm, double? maxMm, int? precision = null)
    {
        // An unknown kind is refused before anything is selected or written.
        if (DrawingDimensionToleranceKinds.ToSolidWorks(toleranceKind) is not { } toleranceType)
            return DrawingEditResult.Refuse(
                $"set_dimension_tolerance: '{toleranceKind}' is not a tolerance kind — " +
                $"use one of {string.Join(", ", DrawingDimensionToleranceKinds.All)}");

        // Refused before the dimension is selected, so a request with no limit leaves the
        // selection and the display untouched.
        if (DrawingDimensionToleranceKinds.CarriesLimits(toleranceKind) && minMm == null && maxMm == null)
            return DrawingEditResult.Refuse(
                $"set_dimension_tolerance: a {toleranceKind} tolerance needs at least one limit, and none was given");

        if (!SelectDimension(drawingModelDoc, display))
            return DrawingEditResult.Fail($"set_dimension_tolerance: '{dimensionLabel}' could not be selected");

        // Millimetres become metres here because SolidWorks takes lengths in metres; 0.1 mm is
        // written as 0.0001.
        double upperMetres = Metres(maxMm ?? minMm.GetValueOrDefault());
        // With only one limit given, both limits take that value: minMm 0.05 and no maxMm writes
        // 0.00005 m as upper and lower alike.
        double lowerMetres = Metres(minMm ?? maxMm.GetValueOrDefault());

        // -1 is this option's one "leave unchanged" value; a precision could not otherwise be told
        // apart from it.
        bool doDecimals = precision == null || precision == UnchangedPrecision;

        // The text parts are read from the dimension and passed back so this call leaves them as
        // they were; a part that cannot be read is passed as empty.
        bool set = drawingModelDoc.Extension.EditDimensionProperties(
            toleranceType,
            upperMetres, lowerMetres,
            NoText, NoText, doDecimals, precision ?? 0,
            UnchangedArrowStyle, UseDocumentArrows, ArrowsInside, ArrowsInside,
            TextPart(display, swDimensionTextParts_e.swDimensionTextPrefix),
            TextPart(display, swDimensionTextParts_e.swDimensionTextSuffix),
            ShowDimensionValue,
            TextPart(display, swDimensionTextParts_e.swDimensionTextCalloutAbove),
            TextPart(display, swDimensionTextParts_e.swDimensionTextCalloutBelow),
            LowerText(display),
            CenterDimensionText, 1, null);

        // A false return is a failure with nothing read back; the read-back below catches a true
        // return that did not take.
        if (!set)
            return DrawingEditResult.Fail(
                $"set_dimension_tolerance: SolidWorks refused the {toleranceKind} " +
                $"tolerance on '{dimensionLabel}'");

        // A read that throws or finds no dimension comes back as swTolNONE, so it fails this check
        // unless NONE was the type asked for.
        int average = ReadToleranceType(display);
        if (average != toleranceType)
            return DrawingEditResult.Fail(
                $"set_dimension_tolerance: the write reported success but '{dimensionLabel}' " +
                $"reads back as tolerance type {average}, not {toleranceKind}");

        return new DrawingEditResult
        {
            Success = true,
            Message = $"set {toleranceKind} tolerance on '{dimensionLabel}'{DescribeLimits(minMm, maxMm)}"
        };
    }

    /// <summary>
    /// Sets how many decimal places the dimension displays. Its tolerance's own decimals can be asked
    /// for at the same time: the two are separate SolidWorks fields, and each is read back on its own.
    /// A hole callout is refused — its precision lives on the callout variables.
    /// </summary>
    public static DrawingEditResult SetPrecision(
        IModelDoc2 drawingModelDoc, IDisplayDimension display, string dimensionLabel,
        int? decimals, int? toleranceDecimals = null)
    {
        // Only the numbers actually asked for become slots, so the read-back checks and the report
        // mention just those.
        var slots = PrecisionSlot.Asked(decimals, toleranceDecimals);
        if (slots.Count == 0)
            return DrawingEditResult.Refuse("set_dimension_precision: no number of decimal places was asked for");

        // Asked before anything is touched, so a refused write leaves the display as it was.
        var out_of_range = slots.FirstOrDefault(slot => !DrawingDimensionPrecision.IsValid(slot.Wanted));
        // Every asked number is checked before the hole-callout test and selection, so one bad
        // value refuses the whole call.
        if (out_of_range != null)
            return DrawingEditResult.Refuse(
                $"set_dimension_precision: {out_of_range.Wanted} is outside the 0–8 decimal " +
                $"places SolidWorks displays");

        // The precision a hole callout renders is its variables', so the write is refused up front.
        bool holeCallout = false;
        try
        {
            // Hole callouts are refused because their displayed precision comes from the callout
            // variables, not the dimension.
            holeCallout = display.IsHoleCallout();
        }
        catch
        {
            // An answer that could not be had is no reason to refuse a display write that would
            // otherwise proceed; the read-back below still reports any write that did not stick.
        }

        if (holeCallout)
            return DrawingEditResult.Refuse(
                $"set_dimension_precision: '{dimensionLabel}' is a hole callout, whose precision lives on " +
                $"the callout variables rather than the dimension — change it in the hole callout's " +
                $"property panel");

        // Selection comes only after every refusal, so a refused request never changes the
        // selection.
        if (!SelectDimension(drawingModelDoc, display))
            return DrawingEditResult.Fail($"set_dimension_precision: '{dimensionLabel}' could not be selected");

        // The values before the write are kept so the result can say which numbers changed and
        // what they were.
        var was = new List<int>();
        foreach (var slot in slots)
        {
            try
            {
                was.Add(slot.Read(display));
            }
            catch (Exception exception)
            {
                // A read that throws before the write fails the call while nothing has yet been
                // written.
                return DrawingEditResult.Fail(
                    $"set_dimension_precision: the current {slot.Noun} of '{dimensionLabel}' could not be " +
                    $"read ({exception.GetType().Name}: {exception.Message})");
            }
        }

        try
        {
            // -1 is SetPrecision3's "leave this one alone".
            display.SetPrecision3(decimals ?? UnchangedPrecision, -1, toleranceDecimals ?? UnchangedPrecision, -1);
        }
        catch (Exception exception)
        {
            return DrawingEditResult.Fail(
                $"set_dimension_precision: SetPrecision3 threw for '{dimensionLabel}': " +
                $"{exception.GetType().Name}: {exception.Message}");
        }

        foreach (var slot in slots)
        {
            int now;
            try
            {
                now = slot.Read(display);
            }
            catch (Exception exception)
            {
                // Reported as incomplete rather than failed: the write went through, but whether
                // it took is unknown.
                return DrawingEditResult.Incomplete(
                    $"set_dimension_precision: the {slot.Noun} was written but could not be read back on " +
                    $"'{dimensionLabel}' ({exception.GetType().Name})");
            }

            // The first slot that disagrees ends the check; later slots are not reported on.
            if (now != slot.Wanted)
                return DrawingEditResult.Fail(
                    $"set_dimension_precision: SetPrecision3 ran but '{dimensionLabel}' reads back " +
                    $"{slot.Of}at {now} decimal place(s), not {slot.Wanted}");
        }

        // Slots and their earlier values line up by position, since both lists were filled in the
        // same order.
        var changed = slots.Zip(was, (slot, before) => (slot, before))
            .Where(pair => pair.before != pair.slot.Wanted)
            .ToList();
        // A call whose values already matched still succeeds, with Changed false and a message
        // saying so.
        return new DrawingEditResult
        {
            Success = true,
            Changed = changed.Count > 0,
            Message = changed.Count == 0
                ? $"'{dimensionLabel}' already displays " +
                  string.Join(" and ", slots.Select(slot => slot.Says()))
                : $"set '{dimensionLabel}' to display " +
                  string.Join(" and ", changed.Select(pair => $"{pair.slot.Says()} (was {pair.before})"))
        };
    }

    /// <summary>
    /// One number of decimal places this call is asked to set, whose read-back must agree before it is
    /// reported.
    /// </summary>
    private sealed record PrecisionSlot(string Noun, string Of, int Wanted, Func<IDisplayDimension, int> Read)
    {
        /// <summary>
        /// Both numbers the call can set — the dimension's own precision, read through
        /// <c>IDisplayDimension.GetPrimaryPrecision2</c>, and its tolerance's, read through
        /// <c>IDisplayDimension.GetPrimaryTolPrecision2</c> — each only when it was asked for.
        /// </summary>
        public static IReadOnlyList<PrecisionSlot> Asked(int? decimals, int? toleranceDecimals) =>
            new PrecisionSlot?[]
            {
                decimals is { } d
                    ? new("precision", "", d, display => display.GetPrimaryPrecision2())
                    : null,
                toleranceDecimals is { } t
                    ? new("tolerance precision", "its tolerance ", t,
                        display => display.GetPrimaryTolPrecision2())
                    : null
            }.OfType<PrecisionSlot>().ToList();

        /// <summary>
        /// An empty Of marks the dimension's own precision; the tolerance slot's Of is placed
        /// before "to".
        /// </summary>
        public string Says() => Of.Length == 0
            ? $"{Wanted} decimal place(s)"
            : $"{Of}to {Wanted} decimal place(s)";
    }

    /// <summary>
    /// Writes the asked free-text parts of a dimension — prefix, suffix and the two callout lines — and
    /// reads each one back. Every part that was not asked for is left where it is. The result names
    /// the parts written and their new values.
    /// <para>A part named in <c>clear</c> is written as the empty string — an absent value means
    /// "leave it alone", so there is no other way to clear one — and must read back empty.</para>
    /// </summary>
    public static DrawingEditResult SetText(
        IModelDoc2 drawingModelDoc, IDisplayDimension display, string dimensionLabel,
        string? prefix, string? suffix, string? calloutAbove, string? calloutBelow,
        IReadOnlyList<string>? clear = null)
    {
        // A part named in clear becomes the empty string here, so the null check below counts it
        // as something to write.
        prefix = Written(clear, "prefix", prefix);
        suffix = Written(clear, "suffix", suffix);
        calloutAbove = Written(clear, "calloutAbove", calloutAbove);
        calloutBelow = Written(clear, "calloutBelow", calloutBelow);

        // Refused only when no part is given and none is named for clearing.
        if (prefix == null && suffix == null && calloutAbove == null && calloutBelow == null)
            return DrawingEditResult.Refuse(
                "set_dimension_text: nothing to write — give a prefix, suffix, or a callout line, " +
                "or name the parts to clear");

        if (!SelectDimension(drawingModelDoc, display))
            return DrawingEditResult.Fail($"set_dimension_text: '{dimensionLabel}' could not be selected");

        var written = new List<string>();

        // The parts are written in order and the first failure stops the chain; parts already
        // written stay written and are not named in the failure.
        if (!TryWrite(display, swDimensionTextParts_e.swDimensionTextPrefix, prefix, "prefix", written, out var why) ||
            !TryWrite(display, swDimensionTextParts_e.swDimensionTextSuffix, suffix, "suffix", written, out why) ||
            !TryWrite(display, swDimensionTextParts_e.swDimensionTextCalloutAbove, calloutAbove, "line above", written, out why) ||
            !TryWrite(display, swDimensionTextParts_e.swDimensionTextCalloutBelow, calloutBelow, "line below", written, out why))
        {
            return DrawingEditResult.Fail($"set_dimension_text: {why} on '{dimensionLabel}'");
        }

        return new DrawingEditResult { Success = true, Message = $"set {string.Join(", ", written)} on '{dimensionLabel}'" };
    }

    /// <summary>
    /// Sets a dimension to display in a linear unit by name, and rounds it to a fractional
    /// denominator when one is asked for.
    ///
    /// <para>A denominator alone keeps the unit the dimension displays now. The read-back decides what
    /// was set: a write SolidWorks reports as done but did not take is reported as a failure, not a
    /// success.</para>
    /// </summary>
    public static DrawingEditResult SetUnits(
        string tool, IDisplayDimension display, string dimensionLabel,
        string? unitName, int? fractionDenominator)
    {
        // A call that asks for neither a unit nor a denominator is refused before anything is
        // read.
        if (unitName == null && fractionDenominator == null)
            return DrawingEditResult.Refuse($"{tool}: no per-dimension unit override was asked for");

        // A denominator alone keeps the dimension's own unit, read here: overriding only the
        // denominator of a dimension whose unit could not be read would report success about a unit
        // it never set.
        int? unit = unitName == null
            ? CurrentUnit(display)
            : LinearUnitVocabulary.LengthUnit(unitName);
        // Only the denominator-alone path can end here with no unit read; a named unit the
        // vocabulary does not know also lands here and gives the same message.
        if (unit == null)
        {
            return DrawingEditResult.Fail(
                $"{tool}: the unit '{dimensionLabel}' displays could not be read, so overriding only its " +
                $"fraction denominator would have guessed the unit");
        }

        // Without a denominator the current one is kept, or 1 if it cannot be read; it only counts
        // when rounding to a fraction.
        return WriteUnits(tool, display, dimensionLabel, unit.Value,
            LinearUnitVocabulary.Named(unit.Value),
            roundToFraction: fractionDenominator.HasValue,
            denominator: fractionDenominator ?? CurrentDenominator(display) ?? DecimalDenominator);
    }

    /// <summary>
    /// Sets an angular dimension to display in an angle unit named by <see cref="swAngleUnit_e"/>.
    /// An angle is always shown as a decimal, never rounded to a fraction.
    /// </summary>
    public static DrawingEditResult SetAngleUnit(
        string tool, IDisplayDimension display, string dimensionLabel, string angleUnitName)
    {
        // An unknown angle unit name is refused before anything is written.
        if (SwEnumNames.ValueOf<swAngleUnit_e>(angleUnitName) is not { } unit)
        {
            return DrawingEditResult.Refuse(
                $"{tool}: '{angleUnitName}' is not an angle unit SolidWorks names");
        }

        return WriteUnits(
            tool, display, dimensionLabel, unit, angleUnitName,
            roundToFraction: false, denominator: DecimalDenominator);
    }

    private static DrawingEditResult WriteUnits(
        string tool, IDisplayDimension display, string dimensionLabel,
        int unit, string unitName, bool roundToFraction, int denominator)
    {
        // The fraction base follows the rounding flag, so a decimal display always goes with a
        // denominator of 1 on the angle path.
        var fractionBase = roundToFraction
            ? swFractionDisplay_e.swFRACTION
            : swFractionDisplay_e.swDECIMAL;

        var wrote = ComRead.Attempt(
            "IDisplayDimension.SetUnits",
            () => display.SetUnits(false, unit, (int)fractionBase, denominator, roundToFraction));
        // A SetUnits call that threw or gave no usable answer is a failure, and nothing is read
        // back.
        if (!wrote.IsMeasured)
        {
            return DrawingEditResult.Fail(
                $"{tool}: the unit override on '{dimensionLabel}' was refused ({wrote.Describe()})");
        }

        // The return value of SetUnits is not trusted; only the read-back below decides success.
        string? fault = ReadBackFault(display, unit, roundToFraction, denominator);
        if (fault != null)
            return DrawingEditResult.Fail($"{tool}: SetUnits returned {wrote.Value} on '{dimensionLabel}' but {fault}");

        return new DrawingEditResult
        {
            Success = true,
            Message = $"set '{dimensionLabel}' to display in {unitName}" +
                      (roundToFraction ? $" rounded to 1/{denominator}" : " as a decimal")
        };
    }

    /// <summary>
    /// The three things <c>SetUnits</c> must leave true for an override to have happened: the
    /// dimension no longer follows the document, it displays in the asked unit, and its round-to-
    /// fraction flag and denominator are what was asked for. <c>null</c> when all three held.
    /// </summary>
    private static string? ReadBackFault(
        IDisplayDimension display, int unit, bool roundToFraction, int denominator)
    {
        var follows = ComRead.Attempt("IDisplayDimension.GetUseDocUnits", () => display.GetUseDocUnits());
        if (!follows.IsMeasured)
            return follows.Describe();
        // Still following the document units means the override did not take, whatever unit is
        // read back.
        if (follows.Value)
            return "the dimension still follows the document units";

        var displayed = CurrentUnit(display);
        if (displayed == null)
            return "the unit it now displays could not be read back";
        if (displayed != unit)
            return $"it reads back as unit {displayed}, not {unit}";

        var rounded = ComRead.Attempt("IDisplayDimension.GetRoundToFraction", () => display.GetRoundToFraction());
        if (!rounded.IsMeasured)
            return rounded.Describe();
        if (rounded.Value != roundToFraction)
            return $"its round-to-fraction flag reads back {rounded.Value}, not {roundToFraction}";
        // The denominator is only checked when rounding to a fraction; a decimal display ignores
        // it.
        if (!roundToFraction)
            return null;

        var shown = CurrentDenominator(display);
        if (shown == null)
            return "its fraction denominator could not be read back";
        if (shown != denominator)
            return $"it rounds to 1/{shown}, not 1/{denominator}";
        return null;
    }

    private static int? CurrentUnit(IDisplayDimension display) =>
        ComRead.Attempt("IDisplayDimension.GetUnits", () => display.GetUnits()).OrNull();

    private static int? CurrentDenominator(IDisplayDimension display) =>
        ComRead.Attempt("IDisplayDimension.GetFractionValue", () => display.GetFractionValue()).OrNull();

    /// <summary>
    /// Writes one asked free-text part and reads it back. <c>true</c> when it took, or when there was
    /// nothing to write; otherwise <paramref name="failure"/> names what happened.
    /// </summary>
    private static bool TryWrite(
        IDisplayDimension display, swDimensionTextParts_e part, string? text,
        string partName, List<string> written, out string failure) =>
        TryWrite(() => display.SetText((int)part, text!),
            () => display.GetText((int)part), text, partName, written, out failure);

    /// <summary>
    /// The one write-then-read-back the text-writing verbs share, over any pair of calls. The
    /// round-trip check is the only way to know that the asked string actually stuck.
    /// </summary>
    private static bool TryWrite(
        Action write, Func<string?> read, string? text,
        string partName, List<string> written, out string failure)
    {
        failure = "";
        // A null text means the part was not asked for; it counts as success and nothing is added
        // to the written list.
        if (text == null)
            return true;

        try
        {
            write();
        }
        catch (Exception exception)
        {
            failure = $"the {partName} was refused ({exception.GetType().Name}: {exception.Message})";
            return false;
        }

        string now;
        try
        {
            // A null read-back is treated as empty, so a cleared part that reads back null still
            // counts as cleared.
            now = read() ?? "";
        }
        catch (Exception exception)
        {
            failure = $"the {partName} was written but could not be read back ({exception.GetType().Name}: {exception.Message})";
            return false;
        }

        // Comparison is ordinal after line endings are normalised and ends trimmed, so "\r\n"
        // against "\n" or a trailing space does not fail it.
        if (!string.Equals(Comparable(now), Comparable(text), StringComparison.Ordinal))
        {
            failure = $"the {partName} reads back as \"{now}\" after writing \"{text}\"";
            return false;
        }

        // An empty text is reported as clearing the part, so the message never shows a bare empty
        // quote.
        written.Add(text.Length == 0 ? $"an empty {partName}" : $"{partName} \"{text}\"");
        return true;
    }

    /// <summary>Line-ending style and surrounding whitespace are not compared.</summary>
    private static string Comparable(string text) => text.ReplaceLineEndings().Trim();

    /// <summary>
    /// The text a verb writes for one part: nothing when the caller named the part for clearing,
    /// otherwise whatever text was given.
    ///
    /// <para>Naming takes precedence over the text: a part that arrives in both — a caller clearing a
    /// part it has text for — is cleared, because a caller that could give both has said clear.</para>
    /// </summary>
    private static string? Written(IReadOnlyList<string>? clear, string part, string? text) =>
        DrawingDimensionTextParts.IsCleared(clear, part) ? NoText : text;

    /// <summary>
    /// One text part of a dimension; a part that could not be read counts as empty.
    /// </summary>
    internal static string TextPart(IDisplayDimension display, swDimensionTextParts_e part) =>
        ReadTextPart(display, part).Value ?? NoText;

    /// <summary>
    /// One text part of a dimension, with a failed read kept distinguishable from an empty part.
    /// </summary>
    internal static ComRead<string> ReadTextPart(IDisplayDimension display, swDimensionTextParts_e part) =>
        ComRead.Attempt($"IDisplayDimension.GetText({part})", () => display.GetText((int)part) ?? string.Empty);

    /// <summary>
    /// The dimension's own text below its value; a text that could not be read counts as empty.
    /// </summary>
    internal static string LowerText(IDisplayDimension display) => ReadLowerText(display).Value ?? NoText;

    /// <summary>The lower text, with a failed read kept distinguishable from an empty one.</summary>
    internal static ComRead<string> ReadLowerText(IDisplayDimension display) =>
        ComRead.Attempt("IDisplayDimension.GetLowerText", () => display.GetLowerText() ?? string.Empty);

    /// <summary>
    /// The four free-text parts a verb can write, in the order they are written.
    /// </summary>
    internal static readonly IReadOnlyList<swDimensionTextParts_e> TypedParts =
        [
            swDimensionTextParts_e.swDimensionTextPrefix,
            swDimensionTextParts_e.swDimensionTextSuffix,
            swDimensionTextParts_e.swDimensionTextCalloutAbove,
            swDimensionTextParts_e.swDimensionTextCalloutBelow
        ];

    /// <summary>
    /// Writes the definition text of a hole dimension's callout and reads it back. SetText(5) is the
    /// callout's definition, so it is the one part the read-back reports on.
    /// </summary>
    public static DrawingEditResult SetHoleCalloutDefinition(
        IModelDoc2 drawingModelDoc, IDisplayDimension display, string dimensionLabel, string definition)
    {
        // Text part 5 holds the callout definition; it is written and read back alone, with the
        // prefix, suffix and callout lines left as they are.
        return WriteOnePart(
            drawingModelDoc, display, dimensionLabel, CalloutDefinitionPart,
            () => display.SetText(CalloutDefinitionTextPart, definition),
            () => display.GetText(CalloutDefinitionTextPart),
            definition);
    }

    /// <summary>
    /// Writes the text below a dimension's line and reads it back. The line is only reached through
    /// the dimension's whole property set, so the tolerance the dimension carries (type and limits)
    /// and its other text parts are read first and written back as they are.
    /// </summary>
    public static DrawingEditResult SetLowerText(
        IModelDoc2 drawingModelDoc, IDisplayDimension display, string dimensionLabel, string text)
    {
        return WriteOnePart(
            drawingModelDoc, display, dimensionLabel, LowerTextPart,
            () =>
            {
                double[] limits = (display.GetDimension2(0) as IDimension)?.GetToleranceValues() as double[] ?? [];
                bool set = drawingModelDoc.Extension.EditDimensionProperties(
                    ReadToleranceType(display),
                    limits.Length >= 2 ? limits[1] : 0, limits.Length >= 2 ? limits[0] : 0,
                    NoText, NoText, true, 0,
                    UnchangedArrowStyle, UseDocumentArrows, ArrowsInside, ArrowsInside,
                    TextPart(display, swDimensionTextParts_e.swDimensionTextPrefix),
                    TextPart(display, swDimensionTextParts_e.swDimensionTextSuffix),
                    ShowDimensionValue,
                    TextPart(display, swDimensionTextParts_e.swDimensionTextCalloutAbove),
                    TextPart(display, swDimensionTextParts_e.swDimensionTextCalloutBelow),
                    text,
                    CenterDimensionText, 1, null);
                if (!set) throw new InvalidOperationException("EditDimensionProperties refused it");
            },
            () => ReadLowerText(display).Value,
            text);
    }

    /// <summary>
    /// Selects the dimension, writes one part, and reads it back — the shape every single-part
    /// writer shares.
    /// </summary>
    private static DrawingEditResult WriteOnePart(
        IModelDoc2 drawingModelDoc, IDisplayDimension display, string dimensionLabel,
        string partName, Action write, Func<string?> read, string text)
    {
        // A selection failure means nothing was written.
        if (!SelectDimension(drawingModelDoc, display))
        {
            return DrawingEditResult.Fail(
                $"the {partName} of '{dimensionLabel}' was not written: it could not be selected");
        }

        var written = new List<string>();
        if (!TryWrite(write, read, text, partName, written, out var why))
            return DrawingEditResult.Fail($"{why} on '{dimensionLabel}'");
        return new DrawingEditResult
            { Success = true, Message = $"set {string.Join(", ", written)} on '{dimensionLabel}'" };
    }

    // Clears the selection and selects the dimension's annotation; any failure reads as "not selected".
    private static bool SelectDimension(IModelDoc2 drawingModelDoc, IDisplayDimension display)
    {
        try
        {
            // The selection is cleared first so only this dimension is selected when the next call
            // acts on the selection.
            drawingModelDoc.ClearSelection2(true);
            return display.GetAnnotation() is IAnnotation annotation && annotation.Select3(false, null);
        }
        catch
        {
            // Any exception while selecting counts as not selected, so the caller reports a
            // failure instead of throwing.
            return false;
        }
    }

    /// <summary>
    /// The tolerance type actually carried by the dimension — what the read-back trusts rather than
    /// the value the write asked for.
    /// </summary>
    private static int ReadToleranceType(IDisplayDimension display)
    {
        try
        {
            // Only the first dimension of the display is read; an empty result counts as
            // swTolNONE.
            return (display.GetDimension2(0) as IDimension)?.GetToleranceType()
                   ?? (int)swTolType_e.swTolNONE;
        }
        catch
        {
            return (int)swTolType_e.swTolNONE;
        }
    }

    /// <summary>
    /// The limits as the result reports them: <paramref name="minMm"/> first, then
    /// <paramref name="maxMm"/>, each signed.
    /// </summary>
    private static string DescribeLimits(double? minMm, double? maxMm)
    {
        // With no limits the message adds nothing; with one limit the missing one is shown as 0,
        // so maxMm 0.1 alone reads " (0/+0.1 mm)".
        if (minMm == null && maxMm == null)
            return "";

        return $" ({Format(minMm)}/{Format(maxMm)} mm)";
    }

    /// <summary>
    /// Culture-invariant and signed with up to three decimals: 0.05 shows as "+0.05", -0.1 as
    /// "-0.1", and zero as "0".
    /// </summary>
    private static string Format(double? value) =>
        value?.ToString("+0.###;-0.###;0", System.Globalization.CultureInfo.InvariantCulture) ?? "0";

    private static double Metres(double millimetres) => millimetres / MillimetresPerMetre;
}
