using Vellafen.FeatureEngine.Context;

namespace Vellafen.Drawings.Replica;

/// <summary>
/// Where a drawing view places its model's origin on its sheet, in metres, for a replica reference to be placed where its referent stands.
/// </summary>
internal static class ViewAnchor
{
    /// <summary>
    /// How far a replica reference held at its own coordinates has to move across its sheet for it to lie where its referent stands,
    /// through the transforms of the two views the sheet places the parts with.
    /// </summary>
    public static (double DeltaX, double DeltaY) Shift(double[] referenceModelToSheet, double[] replicaModelToSheet)
    {
        // Projecting the model origin through each view gives the offset between them; only
        // translation is recovered, so the two transforms are taken to share rotation and scale.
        var onReference = ComponentTransform.TransformPointMeters(referenceModelToSheet, ModelOrigin);
        var onReplica = ComponentTransform.TransformPointMeters(replicaModelToSheet, ModelOrigin);
        // E.g. origin at (0.10, 0.20) on the reference and (0.05, 0.20) on the replica gives a
        // shift of (0.05, 0).
        return (onReference.X - onReplica.X, onReference.Y - onReplica.Y);
    }

    private static readonly Vec3 ModelOrigin = new(0, 0, 0);
}
