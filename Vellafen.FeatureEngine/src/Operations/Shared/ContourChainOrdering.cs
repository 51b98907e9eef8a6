namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// One link of a chained contour: an index into a flat segment array, and whether
/// the chain traverses that segment from its END to its START.
/// </summary>
public readonly struct ContourChainLink
{
    public readonly int Index;
    public readonly bool Reversed;

    public ContourChainLink(int index, bool reversed)
    {
        Index = index;
        Reversed = reversed;
    }
}

/// <summary>
/// Orders an unordered collection of 2-D segments into chains, each walked end to end.
///
/// <para>Two segments are joined where an endpoint of one is within
/// <c>toleranceMeters</c> of an endpoint of another; such endpoints form one node.
/// Chains are first started at nodes only one segment touches. Whatever is left lies
/// on closed loops and is walked from any of its segments. A walk continues through
/// any unused segment touching its current node, and stops when it returns to the
/// node it began at or when no segment continues. Each segment is appended exactly
/// once.</para>
/// </summary>
public static class ContourChainOrdering
{
    /// <summary>
    /// Orders segments into chains. Each returned chain is the ordered list of links
    /// that walks it, and every input index appears in exactly one chain, exactly once.
    /// </summary>
    /// <param name="segments">(start x, start y, end x, end y) per segment.</param>
    /// <param name="toleranceMeters">Two endpoints at most this far apart are one node.</param>
    public static List<List<ContourChainLink>> Order(
        IReadOnlyList<(double X1, double Y1, double X2, double Y2)> segments,
        double toleranceMeters)
    {
        var contours = new List<List<ContourChainLink>>();
        int n = segments.Count;
        // Empty input yields an empty list rather than one empty chain.
        if (n == 0)
        {
            return contours;
        }

        // Cluster nearby endpoints into nodes once.
        var clusters = new List<(double X, double Y)>();
        // Every endpoint gets a node index; nodes are matched against the first point that created
        // them, so clustering depends on input order.
        var startCluster = new int[n];
        var endCluster = new int[n];
        for (int i = 0; i < n; i++)
        {
            startCluster[i] = ClusterFor(clusters, segments[i].X1, segments[i].Y1, toleranceMeters);
            endCluster[i] = ClusterFor(clusters, segments[i].X2, segments[i].Y2, toleranceMeters);
        }

        // Degree: how many segment endpoints touch each node.
        var degree = new int[clusters.Count];
        for (int i = 0; i < n; i++)
        {
            // A segment whose two ends fall on one node adds 2 to that node's degree.
            degree[startCluster[i]]++;
            degree[endCluster[i]]++;
        }

        var used = new bool[n];

        // First, chains anchored at a dead-end node (degree 1): an open chain must
        // begin at one of its ends, and a closed loop has none.
        for (int i = 0; i < n; i++)
        {
            if (used[i])
            {
                continue;
            }
            // Checking the start first means a segment with both ends dead (an isolated segment)
            // is walked forward.
            if (degree[startCluster[i]] == 1)
            {
                // Walk may consume segments later in the array, which is why the used check above
                // is needed.
                contours.Add(Walk(i, false, used, startCluster, endCluster));
            }
            else if (degree[endCluster[i]] == 1)
            {
                contours.Add(Walk(i, true, used, startCluster, endCluster));
            }
        }

        // Anything still unused is on a closed loop with no dead-end node: walk those.
        for (int i = 0; i < n; i++)
        {
            // Seeds are taken in index order, so a loop starts at its lowest-index remaining
            // segment.
            if (!used[i])
            {
                contours.Add(Walk(i, false, used, startCluster, endCluster));
            }
        }

        return contours;
    }

    private static List<ContourChainLink> Walk(
        int seed,
        bool reversed,
        bool[] used,
        int[] startCluster,
        int[] endCluster)
    {
        used[seed] = true;
        var chain = new List<ContourChainLink> { new(seed, reversed) };

        // The node the chain is standing on: the seed's end when traversed forward, its
        // start when traversed backward.
        int headNode = reversed ? startCluster[seed] : endCluster[seed];

        // The node the chain must finish on, which is where it began. Walking back onto
        // it is what makes the contour CLOSED.
        int closeNode = reversed ? endCluster[seed] : startCluster[seed];

        int current = headNode;
        // A degenerate segment whose start and end share a node ends the walk at once as a
        // one-link closed chain.
        while (current != closeNode)
        {
            int next = -1;
            bool nextReversed = false;
            // Each step scans all segments, so ordering is quadratic in segment count; at a branch
            // node the lowest-index unused segment wins.
            for (int s = 0; s < used.Length; s++)
            {
                if (used[s])
                {
                    continue;
                }
                // Take the next segment forward when its start is here, backward when
                // its end is.
                if (startCluster[s] == current)
                {
                    next = s;
                    nextReversed = false;
                    break;
                }
                if (endCluster[s] == current)
                {
                    next = s;
                    nextReversed = true;
                    break;
                }
            }

            // An open chain stops here; at a junction of three or more segments the leftover
            // branches become separate chains.
            if (next < 0)
            {
                // No segment continues here: the contour is not closed.
                break;
            }

            used[next] = true;
            chain.Add(new ContourChainLink(next, nextReversed));
            // The head moves to the far end of the taken segment: its start when traversed
            // backwards, its end otherwise.
            current = nextReversed ? startCluster[next] : endCluster[next];
        }

        return chain;
    }

    // Returns the index of an existing cluster within tolerance of (x, y), or appends a
    // new one.
    private static int ClusterFor(List<(double X, double Y)> clusters, double x, double y, double tol)
    {
        for (int i = 0; i < clusters.Count; i++)
        {
            double ex = clusters[i].X - x;
            double ey = clusters[i].Y - y;
            // The first cluster within tolerance wins, even if a later one is closer.
            if (Math.Sqrt(ex * ex + ey * ey) <= tol)
            {
                return i;
            }
        }

        // A new node is seeded at this exact point; the cluster centre is never averaged.
        clusters.Add((x, y));
        return clusters.Count - 1;
    }
}
