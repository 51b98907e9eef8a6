using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

/// <summary>Pure read-only measurements for a face addressed by its durable pid.</summary>
public static class FaceMetrics
{
    /// <summary>
    /// COM <c>IFace2.GetBox</c> six doubles: minX,minY,minZ,maxX,maxY,maxZ -> model-m center.
    /// </summary>
    public static bool TryGetCenterModelM(IModelDoc2? doc, string? facePid, out Vec3 centerM)
    {
        centerM = default;
        try
        {
            if (string.IsNullOrWhiteSpace(facePid))
                return false;
            if (!FacePidSelector.TryResolveFace(doc, facePid, out IFace2? face) || face is null)
                return false;

            double[] box = face.GetBox() as double[];
            // GetBox is axis-aligned, so this is the centre of the bounding box, not the centroid.
            // On a curved face it can lie off the face.
            if (box is null || box.Length < 6)
                return false;

            centerM = new Vec3(
                (box[0] + box[3]) / 2.0,
                (box[1] + box[4]) / 2.0,
                (box[2] + box[5]) / 2.0);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
