using System.Collections.Generic;

namespace Vellafen.Drawings.Replica;

/// <summary>
/// Drawn and missed content of one replica phase.
/// </summary>
/// <param name="Phase">The phase's name.</param>
/// <param name="Drawn">Elements present in the replica.</param>
/// <param name="Total">Elements the phase was asked to draw.</param>
/// <param name="Approximate">Drawn elements that would not take the reference's value exactly.</param>
public sealed record ReplicaTally(string Phase, int Drawn, int Total, int Approximate)
{
    /// <summary>
    /// Elements present on the plan but missing from the replica.
    /// </summary>
    public int Missed => Total - Drawn;
}

/// <summary>
/// One phase's approximated or missed elements, named for the deviation report.
/// </summary>
/// <param name="Phase">The phase's name.</param>
/// <param name="Status">The deviation's status.</param>
/// <param name="Elements">The phase's own account of what differs, with each element's address.</param>
public sealed record ReplicaDeviation(string Phase, string Status, IReadOnlyList<string> Elements);
