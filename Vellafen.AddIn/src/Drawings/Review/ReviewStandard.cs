/*
 * Builds a review's view of a company drawing standard by asking the standards client for its
 * readiness, then keeps the id, a display name, the standard and that readiness together.
 */
using System.Threading;
using System.Threading.Tasks;

using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Standard;

namespace Vellafen.AddIn.Core.Drawings.Review;

internal sealed record ReviewStandard(string StandardId, string Name, CompanyDrawingStandard Standard, StandardReadiness Readiness)
{
    /// <summary>Reads the standard's readiness. Null when the standard has no id.</summary>
    public static async Task<ReviewStandard?> OfAsync(CompanyDrawingStandard? standard, DrawingStandardClient standards, CancellationToken ct)
    {
        // A null standard, or one whose id is null or empty, returns null before the client is
        // called.
        if (standard is not { StandardId.Length: > 0 })
            return null;

        var readiness = await standards.GetReadinessAsync(standard.StandardId, ct).ConfigureAwait(false);

        // The name comes from StandardReadiness.NameOf, given the readiness and the id, rather
        // than from the standard object.
        return new ReviewStandard(standard.StandardId, StandardReadiness.NameOf(readiness, standard.StandardId), standard, readiness);
    }
}
