using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Reference;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Replica;

/// <summary>
/// Lays back a geometric tolerance the reference recorded: the characteristic, each tolerance, its
/// modifiers, the datums of each frame, composite frames and the text around the frame, written
/// through <see cref="GtolFrameWriter"/>. The frame then reads back through
/// <see cref="ViewAnnotationReader.ReadGtol"/> so the two prints are laid against one form.
/// </summary>
internal static class ReplicaGeometricTolerances
{
    public static readonly SymbolFamily<GeometricToleranceInfo> Family = new(
        "geometric tolerances",
        "frame",
        "InsertGtol")
    {
        Prints = Prints,
        Named = Prints,
        Unwritable = Unwritable,
        Draw = Draw,
        Position = frame => frame.Position,
        Tip = frame => frame.LeaderTipM,
        Leaders = frame => frame.LeaderCount
    };

    /// <summary>Between the parts of a frame's print on one line.</summary>
    private const string PrintSeparator = " / ";

    /// <summary>What an unused datum slot is written as.</summary>
    private const string Blank = "";

    /// <summary>The first datum slot a frame holds — <c>SetDatumFrom</c>'s order.</summary>
    private const int FirstDatum = 1;

    /// <summary>The number of datum slots a frame holds.</summary>
    private const int DatumSlots = 3;

    /// <summary>Whether what is set replaces what already stands there.</summary>
    private const bool OverwriteTheLine = true;

    /// <summary>The printed form a frame is counted, matched and corroborated by.</summary>
    public static string Prints(GeometricToleranceInfo frame) => string.Join(PrintSeparator,
        new[] { GeometricToleranceFormatter.Compose(frame.Frames.Select(GeometricToleranceFormatter.Canonical), frame.Prefix, frame.Suffix),
            Supplied.Text(frame.CalloutAbove), Supplied.Text(frame.CalloutBelow), Supplied.Text(frame.DatumIdentifier) }
            .Concat(frame.BelowFrameText.Select(Supplied.Text)).OfType<string>());

    /// <summary>
    /// Everything the structural write could not print as the reference does, held back whole: a
    /// characteristic or modifier SolidWorks has no frame symbol for, a datum slot a frame does not
    /// have, or the frame circles, span lines and tolerance zone this build never writes.
    /// </summary>
    private static string? Unwritable(GeometricToleranceInfo frame)
    {
        // A tolerance with no frames has nothing to write, so it is held back rather than drawn
        // empty.
        if (frame.Frames.Count == 0)
        {
            return "the reference records no frame to write";
        }
        // Each flag or value is paired with its description, and only those present are kept; a
        // null flag counts as absent.
        List<string> unwritten = new[]
        {
            (frame.AllAround == true, "an all-around circle"),
            (frame.AllAroundThisSide == true, "an all-around-this-side circle"),
            (frame.AllOverThisSide == true, "an all-over-this-side symbol"),
            (frame.BetweenPoints != null, $"a between-points span '{frame.BetweenPoints}'"),
            (frame.ProjectedToleranceZone != null, $"a projected tolerance zone '{frame.ProjectedToleranceZone}'")
        }.Where(part => part.Item1).Select(part => part.Item2)
            .Concat(frame.Frames.SelectMany(Unwritten)).ToList();
        // A single item left unwritten holds back the whole tolerance, so nothing is printed that
        // differs from the reference.
        return unwritten.Count == 0 ? null
            : "it prints " + string.Join(", ", unwritten)
                + ", which the replica does not write, so it is left out rather than printed without";
    }

    private static IEnumerable<string> Unwritten(GeometricToleranceFrame frame)
    {
        if (frame.Characteristic == null)
        {
            yield return "a frame symbol the reference read did not record";
        }
        else if (!GeometricToleranceFormatter.TryCharacteristic(frame.Characteristic, out _))
        {
            yield return $"the characteristic '{frame.Characteristic}', which has no SolidWorks frame symbol";
        }
        foreach (string modifier in Modifiers(frame).Where(modifier =>
            !GeometricToleranceFormatter.TryCondition(modifier, out _)))
        {
            yield return $"the modifier '{modifier}', which has no SolidWorks frame symbol";
        }
        // Datums outside slots one to three would be dropped silently by the write, so they are
        // reported here instead.
        foreach (GeometricToleranceDatum datum in frame.Datums.Where(datum => datum.Order is < FirstDatum or > DatumSlots))
        {
            yield return $"datum '{datum.Label}' in slot {datum.Order}, where a frame holds {DatumSlots}";
        }
    }

    private static IEnumerable<string> Modifiers(GeometricToleranceFrame frame)
        => new[] { frame.ToleranceModifier, frame.SecondToleranceModifier }
            .Concat(frame.Datums.Select(datum => datum.Modifier));

    private static DrawnSymbol? Draw(ReplicaContext context, GeometricToleranceInfo reference)
    {
        // A failed insert gives no symbol, and the caller sees null.
        IGtol? gtol = GtolFrameWriter.Insert(context.Doc);
        if (gtol == null)
        {
            return null;
        }
        var refused = new List<string>();
        // Frames fill in order on SolidWorks's own tolerance lines; every line the reference stated
        // sets the whole of itself through the structural write, its characteristic, its tolerance
        // and the two modifiers together.
        foreach ((GeometricToleranceFrame frame, short line) in reference.Frames.Select((frame, index) => (frame, (short)(1 + index))))
        {
            // A refused line is noted and the others still go on, so one bad value does not lose
            // the whole frame.
            if (!GtolFrameWriter.Write(gtol, line, Written(frame)))
            {
                refused.Add($"SolidWorks refused the values of frame {line}");
            }
            if (frame.Composite == true)
            {
                gtol.SetCompositeFrame2(OverwriteTheLine, line);
            }
        }
        foreach ((swGTolTextParts_e part, string text) in TextParts(reference))
        {
            if (!gtol.SetText((int)part, text))
            {
                refused.Add($"SolidWorks refused its {part} text '{text}'");
            }
        }
        // An identifier the reference left blank is not set at all.
        if (Supplied.Text(reference.DatumIdentifier) is { } identifier)
        {
            gtol.SetDatumIdentifier(identifier);
        }
        // Lines below the frame are placed by zero-based index and replace whatever stands at that
        // index.
        foreach ((string line, int index) in reference.BelowFrameText.Select((line, index) => (line, index)))
        {
            if (!gtol.SetBelowFrameTextAt(index, line, OverwriteTheLine))
            {
                refused.Add($"SolidWorks refused its line below the frame '{line}'");
            }
        }
        return new DrawnSymbol(
            ComRead.Attempt("IGtol.GetAnnotation", () => gtol.GetAnnotation() as IAnnotation).Value!,
            () => Prints(ViewAnnotationReader.ReadGtol(gtol, reference.OwnerView, new DrawingStructure(), null)!),
            refused);
    }

    /// <summary>
    /// Every text part the reference stated, as the codes the frame is set to them by — the
    /// prefix, the suffix, the note above and the note below. A part the reference left blank is
    /// not set.
    /// </summary>
    private static IEnumerable<(swGTolTextParts_e Part, string Text)> TextParts(GeometricToleranceInfo reference)
    {
        (swGTolTextParts_e Part, string? Text)[] parts =
        {
            (swGTolTextParts_e.swGTolTextPrefix, reference.Prefix),
            (swGTolTextParts_e.swGTolTextSuffix, reference.Suffix),
            (swGTolTextParts_e.swGTolTextCalloutAbove, reference.CalloutAbove),
            (swGTolTextParts_e.swGTolTextCalloutBelow, reference.CalloutBelow)
        };
        foreach ((swGTolTextParts_e part, string? text) in parts)
        {
            if (Supplied.Text(text) is { } value)
            {
                yield return (part, value);
            }
        }
    }

    /// <summary>The reference frame as written, datums capped at the frame's three slots.</summary>
    private static GtolFrame Written(GeometricToleranceFrame frame) => new(
        Characteristic: Symbol(frame.Characteristic),
        Tolerance: frame.Tolerance ?? "",
        Diameter: frame.ToleranceIsDiameter == true,
        Condition: Condition(frame.ToleranceModifier),
        SecondTolerance: frame.SecondTolerance ?? "",
        SecondDiameter: frame.SecondToleranceIsDiameter == true,
        SecondCondition: Condition(frame.SecondToleranceModifier))
    {
        Datums = Enumerable.Range(FirstDatum, DatumSlots).Select(order =>
        {
            // Each of the three slots takes the datum recorded at that order, and an empty slot is
            // written blank with no condition.
            var datum = frame.Datums.Find(datum => datum.Order == order);
            return datum == null
                ? new GtolDatum(Blank, swGtolMatCondition_e.swMcNONE)
                : new GtolDatum(datum.Label, Condition(datum.Modifier));
        }).ToList()
    };

    private static swGtolGeomCharSymbol_e Symbol(string? characteristic)
        => GeometricToleranceFormatter.TryCharacteristic(characteristic, out var symbol) ? symbol : swGtolGeomCharSymbol_e.swGcsNONE;

    private static swGtolMatCondition_e Condition(string? modifier)
        => GeometricToleranceFormatter.TryCondition(modifier, out var condition) ? condition : swGtolMatCondition_e.swMcNONE;
}
