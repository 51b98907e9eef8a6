/*
 * Brings each dimension that follows the document's units to the decimal places its reference asks
 * for, and sums up the result in one warning line. Finish walks every sheet's views and sorts each
 * dimension through Settle into one outcome. It then hands that list to Describe, so outcomes
 * gathered before a fault are still reported. Settle uses TypeOf to map a display dimension to a
 * document preference, reads what it prints with Shown, and only then calls SetPrecision. Printed
 * and OfTheDocument reuse the same lookups and return null for unreadable or negative counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Sets every dimension that follows the document's units to its reference's
/// decimal places, reads each back, and reports what it found as a warning line.
/// </summary>
internal static class DimensionDecimals
{
    /// <summary>How many dimensions of one outcome a warning names.</summary>
    private const int ShownApart = 3;

    /// <summary>
    /// Returns how many dimensions SetPrecision failed on; dimensions whose count could not be read
    /// appear in the warning but are not counted here.
    /// </summary>
    public static int Finish(
        IModelDoc2 doc,
        IDrawingDoc drawing,
        ReferenceDecimals decimals,
        List<string> warnings)
    {
        var settled = new List<Settled>();

        try
        {
            // Runs inside the try, so a fault here visits no dimension and the message reports 0
            // dimensions.
            decimals.Hold(doc, warnings);

            foreach (var sheet in DrawingViewWalk.Sheets(drawing, warnings))
            {
                foreach (var view in sheet.Views)
                {
                    foreach (var dimension in ViewDimensions.Of(view))
                    {
                        settled.Add(Settle(doc, decimals, view, dimension));
                    }
                }
            }

            doc.ClearSelection2(true);
        }
        catch (Exception ex)
        {
            // The walk stops at the first fault; settled.Count tells how far it got, and the
            // outcomes already gathered still reach Describe below.
            warnings.Add(
                $"dimension decimals: setting each dimension to its reference's decimals faulted after {settled.Count} dimension(s) " +
                $"({ex.GetType().Name}: {ex.Message}); the rest print the document's decimals");
        }

        var note = Describe(settled);
        if (note is not null)
        {
            warnings.Add(note);
        }

        return settled.Count(dimension => dimension.Outcome == Outcome.Apart);
    }

    private static Settled Settle(IModelDoc2 doc, ReferenceDecimals decimals, IView view, ViewDimension dimension)
    {
        var display = dimension.Display;
        var label = $"{DrawingViewNames.OrPlaceholder(view)} {NameOf(dimension)}";

        // A dimension with no mapped type, or whose type the reference gives no decimals for, is
        // left as it is.
        if (TypeOf(display) is not { } type || decimals.Of(type) is not { } wanted)
        {
            return new Settled(label, Outcome.Untouched);
        }

        // A failed read counts as not using document units, so such a dimension is left untouched
        // rather than reported.
        var usesDocUnits = ComRead.Attempt("IDisplayDimension.GetUseDocUnits", () => display.GetUseDocUnits()).ValueOr(false);
        if (!usesDocUnits)
        {
            return new Settled(label, Outcome.Untouched);
        }

        // The count printed now comes from the document or from the dimension's own setting; if it
        // cannot be read, the reason is kept and nothing is set.
        var before = Shown(doc, display, type);
        if (!before.IsMeasured)
        {
            return new Settled(label, Outcome.Unread, before.Describe());
        }

        if (before.Value == wanted)
        {
            return new Settled(label, Outcome.Held);
        }

        // Reached only when the printed count differs from the wanted one; on failure the reason
        // SetPrecision gave is kept, or a fixed one when it gave none.
        var set = DrawingDimensionEditOps.SetPrecision(doc, display, label, wanted);

        return !set.Success
            ? new Settled(label, Outcome.Apart, set.Message ?? "SetPrecision3 gave no reason")
            : new Settled(label, Outcome.Set);
    }

    /// <summary>The document setting each dimension type follows.</summary>
    private static readonly IReadOnlyDictionary<int, swUserPreferenceOption_e> TypeOfDimension =
        new Dictionary<int, swUserPreferenceOption_e>
        {
            [(int)swDimensionType_e.swLinearDimension] = swUserPreferenceOption_e.swDetailingLinearDimension,
            [(int)swDimensionType_e.swHorLinearDimension] = swUserPreferenceOption_e.swDetailingLinearDimension,
            [(int)swDimensionType_e.swVertLinearDimension] = swUserPreferenceOption_e.swDetailingLinearDimension,
            [(int)swDimensionType_e.swDiameterDimension] = swUserPreferenceOption_e.swDetailingDiameterDimension,
            [(int)swDimensionType_e.swRadialDimension] = swUserPreferenceOption_e.swDetailingRadiusDimension,
            [(int)swDimensionType_e.swOrdinateDimension] = swUserPreferenceOption_e.swDetailingOrdinateDimension,
            [(int)swDimensionType_e.swHorOrdinateDimension] = swUserPreferenceOption_e.swDetailingOrdinateDimension,
            [(int)swDimensionType_e.swVertOrdinateDimension] = swUserPreferenceOption_e.swDetailingOrdinateDimension,
            [(int)swDimensionType_e.swArcLengthDimension] = swUserPreferenceOption_e.swDetailingArcLengthDimension,
        };

    /// <summary>
    /// A hole callout takes precedence over Type2, and a failed hole read counts as not a callout;
    /// an unread Type2, or a type missing from TypeOfDimension, gives null.
    /// </summary>
    private static swUserPreferenceOption_e? TypeOf(IDisplayDimension display)
    {
        var hole = ComRead.Attempt("IDisplayDimension.IsHoleCallout", () => display.IsHoleCallout()).ValueOr(false);
        if (hole)
        {
            return swUserPreferenceOption_e.swDetailingHoleDimension;
        }

        var type = ComRead.Attempt("IDisplayDimension.Type2", () => display.Type2).OrNull();

        return type is not null && TypeOfDimension.TryGetValue(type.Value, out var reference)
            ? reference
            : null;
    }

    /// <summary>The decimals a dimension prints, or null when they cannot be read.</summary>
    public static int? Printed(IModelDoc2 doc, IDisplayDimension display)
    {
        // A dimension with a mapped type goes through Shown, which honours its
        // use-document-precision flag; any other falls back to its own precision. A negative
        // reading such as -1 gives null, as an unread one does.
        var count = (TypeOf(display) is { } type
                ? Shown(doc, display, type)
                : Own(display))
            .OrNull();

        return count is { } reading && reading >= 0 ? reading : null;
    }

    /// <summary>The count <c>doc</c> gives a dimension of <c>type</c>.</summary>
    public static int? OfTheDocument(IModelDoc2 doc, swUserPreferenceOption_e type)
    {
        return DocumentPrecision(doc, type).OrNull() is { } count && count >= 0 ? count : null;
    }

    /// <summary>The document's trailing-zero setting, or null when it cannot be read.</summary>
    public static swDetailingDimTrailingZero_e? TrailingZerosOf(IModelDoc2 doc)
    {
        // A reading outside the defined values of swDetailingDimTrailingZero_e gives null rather
        // than an undefined enum value.
        return ComRead.Attempt("IModelDocExtension.GetUserPreferenceInteger", () =>
                doc.Extension.GetUserPreferenceInteger((int)swUserPreferenceIntegerValue_e.swDetailingDimTrailingZero, 0))
            .OrNull() is { } reading && Enum.IsDefined(typeof(swDetailingDimTrailingZero_e), reading)
            ? (swDetailingDimTrailingZero_e)reading
            : null;
    }

    /// <summary>
    /// The settings a linear dimension's text follows — the document's decimals
    /// count and its trailing-zero setting.
    /// </summary>
    public static PrintedLength LinearPrinting(IModelDoc2 doc, LinearUnitKind unit)
    {
        return PrintedLength.On(
            OfTheDocument(doc, swUserPreferenceOption_e.swDetailingLinearDimension),
            TrailingZerosOf(doc),
            unit);
    }

    /// <summary>The count a dimension's text shows.</summary>
    private static ComRead<int> Shown(IModelDoc2 doc, IDisplayDimension display, swUserPreferenceOption_e type)
    {
        // If the flag cannot be read, the result carries that read's source and reason, so the
        // caller can report why the count is unknown.
        var useDocPrecision = ComRead.Attempt("IDisplayDimension.GetUseDocPrecision", () => display.GetUseDocPrecision());

        if (!useDocPrecision.IsMeasured)
        {
            return ComRead<int>.Unread(useDocPrecision.Source, useDocPrecision.Describe());
        }

        return useDocPrecision.Value ? DocumentPrecision(doc, type) : Own(display);
    }

    private static ComRead<int> DocumentPrecision(IModelDoc2 doc, swUserPreferenceOption_e type)
    {
        // The preference is always the linear precision value; the type goes in as the option
        // argument, which picks the dimension type whose setting is read.
        return ComRead.Attempt("IModelDocExtension.GetUserPreferenceInteger", () =>
            doc.Extension.GetUserPreferenceInteger((int)swUserPreferenceIntegerValue_e.swDetailingLinearDimPrecision, (int)type));
    }

    /// <summary>A dimension's own count, which is all a custom-precision one prints.</summary>
    private static ComRead<int> Own(IDisplayDimension display)
    {
        return ComRead.Attempt("IDisplayDimension.GetPrimaryPrecision2", () =>
            display.GetPrimaryPrecision2());
    }

    private static string NameOf(ViewDimension dimension)
    {
        // A null name, including one from a missing annotation, falls back to the 1-based ordinal:
        // ordinal 0 gives dimension 1.
        return ComRead.Attempt("IAnnotation.GetName", () => dimension.Annotation?.GetName()).Value
               ?? $"dimension {dimension.Ordinal + 1}";
    }

    private static string? Describe(IReadOnlyList<Settled> settled)
    {
        // Untouched dimensions are left out of every count, so the line is null when no dimension
        // both had reference decimals and followed the document's units.
        var moved = settled.Where(dimension => dimension.Outcome != Outcome.Untouched).ToList();

        if (moved.Count == 0)
        {
            return null;
        }

        var apart = Of(moved, Outcome.Apart);
        var unread = Of(moved, Outcome.Unread);

        // With 10 counted, 6 held, 2 set, 1 apart and 1 unread, the line reads "6 of 10 … and 2
        // were set …; 1 still print other decimals (…); 1 could not be read (…)". Each empty
        // clause is dropped.
        return $"dimension decimals: {Of(moved, Outcome.Held).Count} of {moved.Count} dimension(s) already printed " +
               $"their reference's decimals and {Of(moved, Outcome.Set).Count} were set to them and read back" +
               (apart.Count == 0 ? "" : $"; {apart.Count} still print other decimals ({Listed(apart)})") +
               (unread.Count == 0 ? "" : $"; {unread.Count} could not be read ({Listed(unread)})");
    }

    private static List<Settled> Of(IEnumerable<Settled> settled, Outcome outcome)
    {
        return settled.Where(dimension => dimension.Outcome == outcome).ToList();
    }

    private static string Listed(IReadOnlyList<Settled> settled)
    {
        // Names at most ShownApart entries with their reasons; with 5 entries the first 3 are
        // listed and " and 2 more" is appended.
        return string.Join("; ", settled.Take(ShownApart).Select(dimension => $"{dimension.Label}: {dimension.Why}")) +
               (settled.Count > ShownApart ? $" and {settled.Count - ShownApart} more" : "");
    }

    /// <summary>
    /// Held means the dimension already printed the wanted count, Set that SetPrecision reported
    /// success, Apart that it failed, and Unread that the printed count could not be read.
    /// </summary>
    private enum Outcome
    {
        Untouched,
        Held,
        Set,
        Apart,
        Unread,
    }

    /// <summary>
    /// Why is empty except for Apart and Unread, whose reasons Listed prints.
    /// </summary>
    private sealed record Settled(string Label, Outcome Outcome, string Why = "");
}
