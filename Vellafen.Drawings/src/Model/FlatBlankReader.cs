using System.Globalization;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;
using Vellafen.FeatureEngine.Base;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Model;

/// <summary>
/// Reads a model's flat blank size from its sheet-metal cut-list item.
/// </summary>
public static class FlatBlankReader
{
    public const string LengthProperty = "Bounding Box Length";

    public const string WidthProperty = "Bounding Box Width";

    private const char DecimalPoint = '.';

    private const char DecimalComma = ',';

    private const double DecimalBase = 10.0;

    private const double RoundingHalf = 0.5;

    private const int MaxFeatures = 400;

    /// <summary>
    /// The blank size the part's sheet-metal cut-list item states and is current on, or a
    /// <see cref="FlatBlank.Unreadable"/> with the reason when it is not to be believed.
    /// </summary>
    public static FlatBlank Read(IModelDoc2 part)
    {
        ArgumentNullException.ThrowIfNull(part);
        if (Unit(part) is not { } unit)
        {
            return FlatBlank.Unreadable("the part's length unit is not one a blank size is read in");
        }
        // Only the first top-level feature of the cut-list folder type is taken; a second one is
        // never looked at.
        if (TopLevel(part).FirstOrDefault(feature => Is(feature, "SolidBodyFolder"))
            is not { } cutList)
        {
            return FlatBlank.Unreadable("the part has no cut list");
        }
        if (!UpdatesItself(cutList))
        {
            return FlatBlank.Unreadable("its cut list does not update itself, so the blank size it holds may be stale");
        }
        var bodies = Items(cutList).Where(IsSheetMetal).ToList();
        if (bodies.Count != 1)
        {
            return FlatBlank.Unreadable($"its cut list holds {bodies.Count} sheet-metal bodies, not one");
        }
        // Both properties must parse; one missing or unparsable makes the whole blank unreadable
        // rather than half a size.
        if (Number(bodies[0], LengthProperty) is not var (length, lengthHalf)
            || Number(bodies[0], WidthProperty) is not var (width, widthHalf))
        {
            return FlatBlank.Unreadable(
                $"its sheet-metal cut-list item states no '{LengthProperty}' and '{WidthProperty}'");
        }
        // Sides are ordered smaller first whatever the properties call length and width, so a
        // blank of 300 by 120 and one of 120 by 300 read alike.
        var mm = new[] { Math.Min(length, width), Math.Max(length, width) }
            .Select(side => Millimetres(side, unit))
            .ToArray();
        // The larger of the two half digits: the coarser of the two printed precisions.
        return new FlatBlank(mm, null) { ReadToMm = Millimetres(Math.Max(lengthHalf, widthHalf), unit) };
    }

    private static LinearUnit? Unit(IModelDoc2 part)
    {
        // Feet-and-inches and unknown units are refused: a compound or unnamed unit gives no
        // single factor to scale a printed number by.
        if (ComRead.Attempt("IModelDoc2.LengthUnit", () => part.LengthUnit).OrNull() is not { } swUnit
            || LinearUnitVocabulary.Kind(swUnit) is var kind and (
                LinearUnitKind.FeetInches or LinearUnitKind.Unknown))
        {
            return null;
        }
        return LinearUnitVocabulary.Measured(LinearUnitVocabulary.Kind(swUnit));
    }

    private static double Millimetres(double value, LinearUnit unit)
    {
        return UnitConvert.MetersToMm(LinearUnits.ToMeters(value, unit));
    }

    private static IEnumerable<IFeature> TopLevel(IModelDoc2 part)
    {
        var feature = ComRead.Attempt("IModelDoc2.FirstFeature", () => part.FirstFeature() as IFeature).Value;
        var read = 0;
        // The walk stops after MaxFeatures features, so a feature chain that never ends cannot
        // hang the read; a longer tree simply goes unsearched beyond it.
        while (feature != null && read++ < MaxFeatures)
        {
            yield return feature;
            var current = feature;
            feature = ComRead.Attempt("IFeature.GetNextFeature", () => current.GetNextFeature() as IFeature).Value;
        }
    }

    private static IEnumerable<IFeature> Items(IFeature cutList)
    {
        var item = ComRead.Attempt("IFeature.GetFirstSubFeature", () => cutList.GetFirstSubFeature() as IFeature).Value;
        var read = 0;
        // The same bound as the top-level walk; only cut-list folder items are yielded, though
        // every sub-feature counts towards it.
        while (item != null && read++ < MaxFeatures)
        {
            if (Is(item, "CutListFolder"))
            {
                yield return item;
            }
            var current = item;
            item = ComRead.Attempt("IFeature.GetNextSubFeature", () => current.GetNextSubFeature() as IFeature).Value;
        }
    }

    private static bool Is(IFeature feature, string typeName)
    {
        return ModelFeatureTypes.Is(ComRead.Attempt("IFeature.GetTypeName2", () => feature.GetTypeName2()).Value, typeName);
    }

    private static IBodyFolder? Folder(IFeature feature)
    {
        return ComRead.Attempt("IFeature.GetSpecificFeature2", () => feature.GetSpecificFeature2() as IBodyFolder).Value;
    }

    private static bool UpdatesItself(IFeature cutList)
    {
        return Folder(cutList) is { } folder
               && ComRead.Attempt("IBodyFolder.GetAutomaticUpdate", () => folder.GetAutomaticUpdate()).ValueOr(false);
    }

    private static bool IsSheetMetal(IFeature item)
    {
        const int SheetMetal = 2;
        return Folder(item) is { } folder
               && ComRead.Attempt("IBodyFolder.GetCutListType", () => folder.GetCutListType()).OrNull() == SheetMetal;
    }

    private readonly record struct Printed(double Value, double HalfLastDigit);

    /// <summary>
    /// The number a cut-list item's sheet-metal custom property states, whichever decimal
    /// separator the model's locale writes.
    /// </summary>
    private static Printed? Number(IFeature item, string property)
    {
        var text = Supplied.Text(ComRead.Attempt("ICustomPropertyManager.Get6", () =>
        {
            var manager = item.CustomPropertyManager;
            // A Get6 result of 1 is treated as no value, as is a missing property manager.
            return manager != null && manager.Get6(property, false, out _, out var resolved, out _, out _) != 1
                ? resolved
                : null;
        }).Value)?.Trim();
        if (text is null)
        {
            return null;
        }
        // The current culture's number formatting decides which character a double.TryParse
        // accepts: NumberGroupSeparator, and NumberDecimalSeparator when group symbols are
        // permitted. A Dutch or German library locale writes a decimal comma where an en-US one
        // writes a decimal point, so the separator the value carries is read as the decimal point.
        var pointed = text.Contains(DecimalPoint) ? text : text.Replace(DecimalComma, DecimalPoint);
        if (!double.TryParse(pointed, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            || !double.IsFinite(value) || value <= 0)
        {
            return null;
        }
        return new Printed(value, HalfLastDigit(pointed));
    }

    /// <summary>The half a unit of the digits actually printed, wherever the separator stands.</summary>
    private static double HalfLastDigit(string pointed)
    {
        var decimals = pointed.IndexOf(DecimalPoint);
        // Counts the printed decimals: "12.50" has two, giving 0.5 x 10^-2 = 0.005; "12" has none,
        // giving 0.5.
        return RoundingHalf * Math.Pow(DecimalBase, -(decimals >= 0 ? pointed.Length - decimals - 1 : 0));
    }
}
