using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Reference;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Replica;

/// <summary>
/// Reproduces a weld symbol's multi-jog leaders. The symbol's own leader is removed first; then the first reference
/// leader of one line is drawn by making the symbol's leader straight with its tip at the reference's, converting it
/// with <c>ConvertToMultiJog</c>, and reading it back against the reference's. The reference's leaders that are not
/// drawn, and a drawn one that does not match, are named.
/// </summary>
internal static class ReplicaMultiJogLeaders
{
    /// <summary>The index of the annotation's own leader.</summary>
    const int FirstLeader = 0;

    /// <summary>The jogs the leader is converted with.</summary>
    const int OneJog = 1;

    /// <summary>
    /// The leaders drawn at most per symbol: the converted own leader.
    /// </summary>
    const int DrawnLeaders = 1;

    /// <summary>The z at which the leader's points are set.</summary>
    const double SheetZ = 0;

    /// <summary>The <c>SetLeader3</c> arguments beside the leader style.</summary>
    const bool SmartArrowHead = true;
    /// <summary>
    /// These flags stay fixed for every restyle, so removing and restoring a leader differ only in
    /// style.
    /// </summary>
    const bool Perpendicular = false;
    const bool AllAround = false;
    const bool Dashed = false;

    /// <summary>
    /// Removes the symbol's own leader, draws the first of the reference's leaders that has one line, and returns notes
    /// on what could not be done and on the reference's leaders that are not drawn.
    /// </summary>
    public static List<string> Replay(ReplicaContext context, IAnnotation? annotation,
        IReadOnlyList<MultiJogLeaderInfo>? leaders)
    {
        if (annotation is null)
            return ["its annotation could not be read, so its leaders were not set"];

        var notes = new List<string>();
        var own = WithoutItsOwnLeader(annotation);
        if (own is not null)
            notes.Add(own);

        if (leaders is null)
        {
            notes.Add("the reference's multi-jog leaders were not read, so none is drawn");
            return notes;
        }

        // Only the first reference leader made of exactly one line is drawn; the rest are counted
        // in the notes.
        var pick = leaders.Select(leader => (leader, line: OneLine(leader))).FirstOrDefault(pair => pair.line is not null);
        if (pick.line is { } line && Converted(context, annotation, pick.leader, line) is { } drawn)
            notes.Add(drawn);

        // For example, 3 reference leaders with one converted give "2 more ... not drawn"; with
        // none of one line all 3 are named.
        if (NotDrawn(leaders.Count, oneConverted: pick.line is not null) is { } missed)
            notes.Add(missed);

        return notes;
    }

    /// <summary>
    /// The reference's leaders this does not draw: all of them when none had one line, one fewer otherwise.
    /// </summary>
    static string? NotDrawn(int leaders, bool oneConverted)
    {
        // Zero reference leaders, or one that was converted, leave nothing to report.
        var missed = leaders - (oneConverted ? 1 : 0);
        if (missed <= 0)
            return null;

        return oneConverted
            ? $"{missed} more multi-jog leader(s) of the reference are not drawn: converting the symbol's own leader with " +
                "ConvertToMultiJog gives it one, and InsertMultiJogLeader3 returns no leader for a weld symbol"
            : $"{missed} multi-jog leader(s) of the reference are not drawn: the symbol's own leader is converted with ConvertToMultiJog " +
                "only into a leader of one line, and InsertMultiJogLeader3 returns no leader for a weld symbol";
    }

    /// <summary>
    /// The points the lines pass through: the first line's start, then each line's end.
    /// </summary>
    static List<double[]> Points(IEnumerable<double[]> linesM)
    {
        var lines = linesM.Select(DisplayLine.OfEnds).OfType<DisplayLine>().ToList();
        return lines.Count is 0
            ? []
            : [lines[0].Start, .. lines.Select(line => line.End)];
    }

    static DisplayLine? OneLine(MultiJogLeaderInfo leader) =>
        leader.LinesM is [var ends] ? DisplayLine.OfEnds(ends) : null;

    /// <summary>
    /// Removes the leader the symbol was created with; null when no leader remains, otherwise why it could not be removed.
    /// </summary>
    static string? WithoutItsOwnLeader(IAnnotation annotation)
    {
        // The remaining leader count is checked instead of trusting the SetLeader3 result.
        var removed = Restyle(annotation, swLeaderStyle_e.swNO_LEADER);
        var count = ComRead.Attempt($"{nameof(IAnnotation)}.{nameof(IAnnotation.GetLeaderCount)}", annotation.GetLeaderCount);
        // Null only when the count was read and is zero; an unreadable count is reported as a
        // failure.
        return count.IsMeasured && count.Value is 0
            ? null
            : $"its own leader could not be removed (SetLeader3 {removed.Describe()}; {(count.IsMeasured ? $"{count.Value} leader(s) remain" : count.Describe())})";
    }

    /// <summary>
    /// Gives the symbol a straight leader with its tip at the line's start, converts it into a multi-jog leader ending
    /// at the line's end, and reads it back against <paramref name="wanted"/>; null when it matches, otherwise why not.
    /// </summary>
    static string? Converted(ReplicaContext context, IAnnotation annotation, MultiJogLeaderInfo wanted, DisplayLine line)
    {
        // Selection is cleared first so the restyle and conversion act on this annotation alone.
        context.Doc.ClearSelection2(true);
        Restyle(annotation, swLeaderStyle_e.swSTRAIGHT);

        var set = ComRead.Attempt($"{nameof(IAnnotation)}.{nameof(IAnnotation.SetLeaderAttachmentPointAtIndex)}",
            () => annotation.SetLeaderAttachmentPointAtIndex(FirstLeader, line.StartX, line.StartY, SheetZ));
        // On failure the straight leader is removed again, so the symbol is not left with a leader
        // the reference lacks.
        if (!set.ValueOr(false))
        {
            Restyle(annotation, swLeaderStyle_e.swNO_LEADER);
            return $"its leader tip could not be set at the reference's ({set.WhyFalse()}), so no multi-jog leader is drawn";
        }

        var asked = ComRead.Attempt($"{nameof(IAnnotation)}.{nameof(IAnnotation.ConvertToMultiJog)}",
            () => annotation.ConvertToMultiJog(FirstLeader, OneJog, new[] { line.EndX, line.EndY, SheetZ }));
        // A failed conversion leaves the straight leader in place, as the note says.
        if (!asked.ValueOr(false))
            return $"ConvertToMultiJog would not turn its leader into the reference's ({asked.WhyFalse()}), so it keeps a straight leader to the reference's tip";

        var geometry = MultiJogLeaderGeometry.Of(annotation);
        // Only the first multi-jog leader read back is compared, since at most one is drawn.
        var drawn = geometry.Value?.FirstOrDefault();
        if (drawn is null)
            return $"its multi-jog leader could not be read back ({geometry.Describe()})";

        return SameLines(drawn.LinesM, wanted.LinesM)
            ? null
            : $"its multi-jog leader draws {Describe(drawn.LinesM)} where the reference's draws {Describe(wanted.LinesM)}";
    }

    static ComRead<int> Restyle(IAnnotation annotation, swLeaderStyle_e style) =>
        ComRead.Attempt($"{nameof(IAnnotation)}.{nameof(IAnnotation.SetLeader3)}",
            () => annotation.SetLeader3((int)style, 0, SmartArrowHead, Perpendicular, AllAround, Dashed));

    /// <summary>
    /// Coordinates match within 0.0001 in the sheet's units (0.1 mm when those are metres); line
    /// count and point length must be equal.
    /// </summary>
    static bool SameLines(IReadOnlyList<double[]> drawn, IReadOnlyList<double[]> wanted) =>
        drawn.Count == wanted.Count && drawn.Zip(wanted).All(pair => pair.First.Length == pair.Second.Length &&
            pair.First.Zip(pair.Second).All(value => Math.Abs(value.First - value.Second) <= 0.0001));

    static string Describe(IReadOnlyList<double[]> lines) =>
        $"{lines.Count} line(s) through {string.Join(" > ", Points(lines).Select(Point))}";

    /// <summary>
    /// Only the x and y of each point are shown; z is always the sheet's.
    /// </summary>
    static string Point(double[] at) =>
        $"({ReplicaAnnotations.Millimetres(at[0])}, {ReplicaAnnotations.Millimetres(at[1])}) mm";
}
