namespace Vellafen.Drawings.Reference;

using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.sldworks;

/// <summary>
/// The multi-jog leaders on an annotation as <see cref="ComRead{T}"/>s, one
/// <see cref="MultiJogLeaderInfo"/> per leader with every segment's measured endpoints. A
/// multi-jog leader is a run of straight segments from one arrow to the note it points at.
/// </summary>
internal static class MultiJogLeaderGeometry
{
    /// <summary>
    /// Each name doubles as the member a failed read is reported against, so the message points at
    /// the COM call that did not answer.
    /// </summary>
    private const string CountMember = "IAnnotation.GetMultiJogLeaderCount";
    private const string LeadersMember = "IAnnotation.GetMultiJogLeaders";
    private const string LineMember = "IMultiJogLeader.GetLineAtIndex";

    // GetLineAtIndex returns (startX, startY, startZ, endX, endY, endZ, length).
    private const int LineValues = 7;
    /// <summary>
    /// Indexes into the seven values GetLineAtIndex returns; Z at 2 and 5 and length at 6 are
    /// skipped, so only the in-sheet X/Y endpoints are kept.
    /// </summary>
    private const int StartXAt = 0;
    private const int StartYAt = 1;
    private const int EndXAt = 3;
    private const int EndYAt = 4;

    public static ComRead<List<MultiJogLeaderInfo>> Of(IAnnotation annotation)
    {
        var count = ComRead.Attempt(CountMember, () => (int)annotation.GetMultiJogLeaderCount());
        if (!count.HasValue) return ComRead<List<MultiJogLeaderInfo>>.Unread(CountMember, count.Describe());
        // No multi-jog leader is a genuine "none", and it is what every ordinary drawing says.
        if (count.Value == 0) return ComRead<List<MultiJogLeaderInfo>>.Measured(new List<MultiJogLeaderInfo>(), CountMember);

        var leaders = ComRead.Attempt(LeadersMember, () => annotation.GetMultiJogLeaders() as object[]);

        // Fewer leaders handed back than counted would under-report the count the drawing
        // itself attested to, so that read is reported as unread rather than partial.
        var instances = leaders.Value?.OfType<IMultiJogLeader>().ToList() ?? new List<IMultiJogLeader>();
        // More leaders than counted still pass; only a shortfall is refused, since the surplus
        // does not contradict the count.
        if (instances.Count < count.Value)
        {
            return ComRead<List<MultiJogLeaderInfo>>.Unread(
                LeadersMember,
                $"it counts {count.Value} multi-jog leader(s) and handed back {instances.Count} ({leaders.Describe()})");
        }

        var measured = new List<MultiJogLeaderInfo>();
        foreach (var leader in instances)
        {
            var lines = Lines(leader);
            if (lines is null)
            {
                // One unreadable leader fails the whole read rather than returning the others, so
                // the list is either complete or absent.
                return ComRead<List<MultiJogLeaderInfo>>.Unread(
                    LineMember,
                    $"multi-jog leader {measured.Count + 1} has no line of {LineValues} values to read");
            }
            measured.Add(new MultiJogLeaderInfo { LinesM = lines });
        }
        return ComRead<List<MultiJogLeaderInfo>>.Measured(measured, LeadersMember);
    }

    private static List<double[]>? Lines(IMultiJogLeader leader)
    {
        // A failed count reads as 0, which Lines then treats as unreadable rather than as a leader
        // with no segments.
        var count = ComRead.Attempt("IMultiJogLeader.GetLineCount", () => leader.GetLineCount()).ValueOr(0);
        var lines = Enumerable.Range(0, count)
            .Select(index => ComRead.Attempt(
                LineMember,
                () => leader.GetLineAtIndex(index) as double[]).Value)
            .Select(Line)
            .ToList();

        // A segment that could not be read obscures the run between its neighbours, so the
        // leader is not handed back as if it were complete.
        if (count <= 0 || !lines.All(line => line is not null)) return null;
        return lines.OfType<DisplayLine>().Select(line => line.Ends).ToList();
    }

    private static DisplayLine? Line(double[]? values)
    {
        // A short array counts as unread; indexing it would throw for the end coordinates at 3 and
        // 4.
        if (values is null || values.Length < LineValues) return null;
        return new DisplayLine(values[StartXAt], values[StartYAt], values[EndXAt], values[EndYAt]);
    }
}
