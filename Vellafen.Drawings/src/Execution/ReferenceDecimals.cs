using System.Globalization;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Vellafen.Drawings.Contracts;
using DocumentStyle = Vellafen.Drawings.Contracts.Program.DocumentStyle;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// The reference's decimal places for each dimension type, written to the
/// document and written back wherever an earlier document write reset them.
/// <para>
/// A reference that recorded none leaves <c>In</c> with <c>null</c>, and every
/// caller guards on that.
/// </para>
/// </summary>
internal sealed class ReferenceDecimals
{
    private readonly DocumentStyle _byType;

    private ReferenceDecimals(DocumentStyle byType) => _byType = byType;

    /// <summary>
    /// The precision the reference records for <paramref name="dimensionType"/>,
    /// or <c>null</c> where it records none.
    /// </summary>
    public int? Of(swUserPreferenceOption_e dimensionType) =>
        PreferenceKey.OfInteger(TypePrecision, dimensionType).IntegerIn(_byType.Preferences);

    /// <summary>
    /// The reference's per-type precision preferences, or <c>null</c> when it
    /// records none.
    /// </summary>
    public static ReferenceDecimals In(DocumentStyle reference)
    {
        var byType = new DocumentStyle();
        foreach (var (key, value) in DimensionTypeStyle.ByType(reference).Preferences)
        {
            // Only integer preferences whose name is one of the two precision kinds are kept, so
            // units and trailing-zero settings never reach the written-back set.
            if (PreferenceKey.Parse(key) is not { } parsed
                || parsed.Kind != "int"
                || !Precisions.Contains(parsed.Name))
            {
                continue;
            }

            byType.Preferences[key] = value;
        }

        // A null rather than an empty instance tells callers there is nothing to hold, so a
        // reference without precisions never triggers a document write.
        return byType.Preferences.Count == 0 ? null : new ReferenceDecimals(byType);
    }

    /// <summary>
    /// The linear dimension printing <paramref name="reference"/> means —
    /// <paramref name="drawingUnit"/>'s unit at the reference's linear
    /// precision with its trailing-zeros choice — or <c>null</c> where the
    /// units differ or the precision is unrecorded.
    /// </summary>
    public static PrintedLength LinearPrintingIn(DocumentStyle reference, LinearUnitKind drawingUnit)
    {
        var unit = LinearUnit.IntegerIn(reference.Preferences);
        // A reference with no recorded unit reads null here and so never matches, returning null
        // just as differing units do.
        if (unit != LinearUnitVocabulary.LengthUnit(drawingUnit))
        {
            return null;
        }

        var linearType = In(reference)?.Of(swUserPreferenceOption_e.swDetailingLinearDimension);
        if (linearType is not { } decimals)
        {
            return null;
        }

        // A missing trailing-zeros choice passes on as null instead of defaulting, leaving the
        // choice to PrintedLength.
        return PrintedLength.On(
            decimals,
            TrailingZeros.IntegerIn(reference.Preferences) is { } zeros
                ? (swDetailingDimTrailingZero_e)zeros
                : (swDetailingDimTrailingZero_e?)null,
            drawingUnit);
    }

    /// <summary>
    /// Holds the reference's decimals on <paramref name="doc"/> and trims
    /// trailing zeros as the reference does — or returns <c>null</c> when the
    /// reference records no decimals or its unit differs from the drawing's.
    /// </summary>
    public static ReferenceDecimals HoldOn(IModelDoc2 doc, DocumentStyle reference, List<string> warnings)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(warnings);

        var decimals = In(reference);
        if (decimals is null)
        {
            return null;
        }

        // Decimals mean a different length in another unit, so when units differ nothing is
        // written and the reason becomes a warning.
        var apart = UnitApart(doc, reference);
        if (apart is not null)
        {
            warnings.Add(apart);
            return null;
        }

        // Precisions are held before trailing zeros are judged, because the trim reads the
        // precisions it has just held.
        decimals.Hold(doc, warnings);
        decimals.TrimTrailingZerosAsTheReferenceDoes(doc, reference, warnings);
        return decimals;
    }

    /// <summary>
    /// Writes back every per-type precision that reads otherwise than the
    /// reference's, and reports what was written and what still differs.
    /// </summary>
    public void Hold(IModelDoc2 doc, List<string> warnings)
    {
        // Only keys that currently read differently are rewritten, so a document already matching
        // the reference gets no write and no warning.
        var drifted = DocumentStyleReplayer.Read(doc, _byType).Differing;
        if (drifted.Count == 0)
        {
            return;
        }

        var restated = new DocumentStyle();
        foreach (var drift in drifted)
        {
            restated.Preferences[drift.Key] = _byType.Preferences[drift.Key];
        }

        DocumentStyleReplayer.Apply(doc, restated, warnings);
        // The re-read after writing tells keys that were taken from keys the document would not
        // take; the latter are counted as still differing.
        var remaining = DocumentStyleReplayer.Read(doc, restated).Differing;
        warnings.Add(
            $"{Subject}: {drifted.Count} dimension-type precision(s) an earlier document write had reset were written back "
            + $"to the reference's ({Shown(drifted)})"
            + (remaining.Count == 0 ? "" : $"; {remaining.Count} still read otherwise ({Shown(remaining)})"));
    }

    /// <summary>
    /// Where the reference's trailing zeros are smart and the document's are
    /// not, removes them — only in a metric unit and where every linear type
    /// prints at one decimal or fewer; otherwise warns that the template's
    /// trailing zeros stand.
    /// </summary>
    private void TrimTrailingZerosAsTheReferenceDoes(
        IModelDoc2 doc,
        DocumentStyle reference,
        List<string> warnings)
    {
        // Only the smart setting, value 0, is carried; any other reference choice leaves the
        // document's trailing zeros alone.
        if (TrailingZeros.IntegerIn(reference.Preferences) is not Smart)
        {
            return;
        }

        // A document that already reads smart needs nothing, so no warning is raised for it.
        if (DocumentStyleReplayer.Read(doc, Trailing(Smart)).Differing.Count == 0)
        {
            return;
        }

        var drawingUnit = DocumentUnitsWriter.ReadLinearUnit(doc);
        // Removed zeros print as smart only in a metric unit with at most one decimal on every
        // linear type; a type with no recorded precision also fails this test and keeps the
        // template's zeros.
        if (!LinearUnitVocabulary.IsMetric(drawingUnit)
            || !LinearTypes.All(type => Of(type) is { } decimals && decimals <= MostDecimalsRemovedZerosPrintAsSmart))
        {
            warnings.Add(
                $"{Subject}: the reference trims trailing zeros the smart way, which SOLIDWORKS will not take "
                + "through its API, and removing them would print otherwise in inches or past one decimal, "
                + "so the template's trailing zeros stand");
            return;
        }

        // The note is added only when the write is confirmed, so a write the document refused
        // leaves no claim that zeros were removed.
        if (DocumentStyleReplayer.Apply(doc, Trailing(Removed), warnings).Verified > 0)
        {
            warnings.Add(
                $"{Subject}: trailing zeros are removed, which prints as the reference's smart trailing zeros "
                + $"in {LinearUnitVocabulary.Token(drawingUnit)} at {MostDecimalsRemovedZerosPrintAsSmart} decimal or fewer");
        }
    }

    private static DocumentStyle Trailing(int zeros) => new()
    {
        Preferences =
        {
            [TrailingZeros.ToString()] = zeros.ToString(CultureInfo.InvariantCulture),
        },
    };

    /// <summary>
    /// <c>null</c> when the drawing's linear unit is the one the reference
    /// records; otherwise the warning that the reference's decimals were not
    /// carried.
    /// </summary>
    private static string UnitApart(IModelDoc2 doc, DocumentStyle reference)
    {
        var drawing = LinearUnitVocabulary.LengthUnit(DocumentUnitsWriter.ReadLinearUnit(doc));
        var recorded = LinearUnit.IntegerIn(reference.Preferences);
        // A reference with no recorded unit never matches, so its decimals are not carried and a
        // warning is given.
        if (recorded is { } unit && unit == drawing)
        {
            return null;
        }

        return $"{Subject}: the drawing is dimensioned in {Named(drawing, "an unread unit")} "
            + $"and its reference in {Named(recorded, "an unrecorded unit")}, so the reference's "
            + "decimals were not carried and the drawing keeps its own";
    }

    private static string Named(int? lengthUnit, string unknown) => lengthUnit is { } value ? LinearUnitVocabulary.Named(value) : unknown;

    /// <summary>
    /// At most three drifts are spelt out; with five, the text ends with "and 2 more".
    /// </summary>
    private static string Shown(IReadOnlyList<StyleDrift> drifts) =>
        string.Join("; ", drifts.Take(ShownDrifts).Select(drift => drift.Detail))
        + (drifts.Count > ShownDrifts ? $" and {drifts.Count - ShownDrifts} more" : "");

    private static readonly HashSet<string> Precisions = new(StringComparer.Ordinal)
    {
        swUserPreferenceIntegerValue_e.swDetailingLinearDimPrecision.ToString(),
        nameof(swUserPreferenceIntegerValue_e.swDetailingAngularDimPrecision),
    };

    private static readonly PreferenceKey LinearUnit =
        PreferenceKey.OfInteger(swUserPreferenceIntegerValue_e.swUnitsLinear, swUserPreferenceOption_e.swDetailingNoOptionSpecified);
    private static readonly PreferenceKey TrailingZeros =
        PreferenceKey.OfInteger(
            swUserPreferenceIntegerValue_e.swDetailingDimTrailingZero,
            swUserPreferenceOption_e.swDetailingNoOptionSpecified);
    private static readonly IReadOnlyList<swUserPreferenceOption_e> LinearTypes =
        PreferenceKey.DimensionTypes
            .Where(type => type != swUserPreferenceOption_e.swDetailingAngleDimension)
            .ToList();
    public const string Subject = "dimension decimals";

    public const swUserPreferenceIntegerValue_e TypePrecision =
        swUserPreferenceIntegerValue_e.swDetailingLinearDimPrecision;

    /// <summary>The drifts a warning lists before summing up the rest.</summary>
    private const int ShownDrifts = 3;

    /// <summary>
    /// The most decimals at which removed trailing zeros print as the
    /// reference's smart ones.
    /// </summary>
    private const int MostDecimalsRemovedZerosPrintAsSmart = 1;
    private const int Smart = 0;
    private const int Removed = 2;
}
