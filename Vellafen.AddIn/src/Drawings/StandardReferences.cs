using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Replica;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>The reference drawings a standard holds on this machine: the ones its replica store keeps under the
/// fingerprints the standard was learned from.</summary>
internal sealed record StandardReferences(ReplicaStore Store, string? StandardId, CompanyDrawingStandard? Standard)
{
    /// <summary>The stored references, read from the store each time they are asked for.</summary>
    public IReadOnlyList<DrawingDocumentModel> Stored =>
        Store.StoredReferences(StandardId, Standard?.ReferenceFingerprints.Values.ToList() ?? []).References;
}
