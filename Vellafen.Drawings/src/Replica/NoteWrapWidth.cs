using System;
using System.Collections.Generic;
using System.Globalization;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Reference.Ddm;

namespace Vellafen.Drawings.Replica;

/// <summary>The width a note's text wraps at, in metres, or the reason it was not read.</summary>
internal readonly record struct NoteWrapWidth(double? Metres, string Unread)
{
    /// <summary>The margin applied to a read width.</summary>
    public const double Allowance = 1.03;

    private const string TurnFormat = "0.###";

    /// <summary>The wrap width of <paramref name="reference"/>: the span of its lines along
    /// its turn, bounded by its extent where it is level, or its extent alone where it is
    /// level, unleadered and its lines were not read.</summary>
    public static NoteWrapWidth Of(DdmNote reference)
    {
        // A note whose turn was not drawn is treated as turned 0 rad.
        var turn = NoteTurn.Drawn(reference).GetValueOrDefault();
        var level = NoteTurn.Level(turn);
        double? extent = level ? RectGeometry.WidthOf(reference.ExtentM) : null;
        if (LinesSpan(reference.DisplayData?.Texts, turn) is { } lines)
        {
            // Where the note is turned the extent is null, so the lines' span is used unbounded;
            // where it is level the smaller of span and extent is taken, then the 3% allowance, so
            // a 0.1 m span becomes 0.103 m.
            return new NoteWrapWidth(Math.Min(lines, extent.GetValueOrDefault(lines)) * Allowance, null);
        }

        // A leadered note's extent can take in its leader, so the extent alone is used only where
        // there is no leader.
        if (extent is { } width && !DdmNotes.IsLeadered(reference))
        {
            return new NoteWrapWidth(width * Allowance, null);
        }

        return new NoteWrapWidth(null, Why(reference, turn, level));
    }

    /// <summary>The span of the texts' boxes measured along the turn, or <c>null</c> where
    /// no text with a position and a positive box width was read.</summary>
    private static double? LinesSpan(IEnumerable<DdmDisplayText> texts, double turn)
    {
        double cos = Math.Cos(turn);
        double sin = Math.Sin(turn);
        double? low = null;
        double? high = null;
        foreach (var text in texts ?? Array.Empty<DdmDisplayText>())
        {
            if (text is null || text.PositionM is not { Length: >= 2 } position)
            {
                continue;
            }

            if (text.BoxWidthM is not { } width || width <= 0d)
            {
                continue;
            }

            // Each text's position is projected onto the turn's axis; its box width is added to
            // that projection to give the far end.
            double along = position[0] * cos + position[1] * sin;
            low = Math.Min(low ?? along, along);
            high = Math.Max(high ?? along + width, along + width);
        }

        // Null where no text qualified, since null minus null stays null.
        return high - low;
    }

    private static string Why(DdmNote reference, double turn, bool level)
    {
        if (level)
        {
            return RectGeometry.WidthOf(reference.ExtentM).HasValue
                ? "its extent takes in its leader or border, and its lines were not read"
                : "neither its extent nor its lines were read";
        }

        // The invariant culture keeps the decimal point the same on every machine, e.g. "1.571".
        return "it is turned " + turn.ToString(TurnFormat, CultureInfo.InvariantCulture)
            + " rad, where its sheet extent is not its line length, and its lines were not read";
    }
}
