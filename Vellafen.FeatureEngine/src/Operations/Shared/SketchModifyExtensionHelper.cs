/*
 * Applies the ModelDocExtension move-or-copy, rotate-or-copy, scale-or-copy and stretch operations
 * to a document. Each method first makes the typed interop call. If that call throws, the method
 * repeats it by name through late-bound reflection with the same arguments, and an exception from
 * that second attempt propagates to the caller.
 */
using System.Reflection;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// ModelDocExtension sketch MoveOrCopy, RotateOrCopy, ScaleOrCopy, and Stretch helpers for
/// loose sketch transforms.
/// </summary>
public static class SketchModifyExtensionHelper
{
    public static void MoveOrCopy(
        IModelDoc2 doc, bool copy, int numCopies, bool keepRelations,
        double baseX, double baseY, double baseZ,
        double destX, double destY, double destZ)
    {
        // A null Extension throws InvalidOperationException before either call is attempted.
        var ext = doc.Extension ?? throw new InvalidOperationException("ModelDocExtension is unavailable.");
        try
        {
            ext.MoveOrCopy(copy, numCopies, keepRelations, baseX, baseY, baseZ, destX, destY, destZ);
        }
        catch
        {
            // The exception from the typed call is discarded. If the reflective retry also fails,
            // its exception reaches the caller instead.
            InvokeVoid(ext, "MoveOrCopy", copy, numCopies, keepRelations,
                baseX, baseY, baseZ, destX, destY, destZ);
        }
    }

    public static void RotateOrCopy(
        IModelDoc2 doc, bool copy, int numCopies, bool keepRelations,
        double centerX, double centerY, double centerZ,
        double axisX, double axisY, double axisZ, double angleRadians)
    {
        var ext = doc.Extension ?? throw new InvalidOperationException("ModelDocExtension is unavailable.");
        try
        {
            // The angle is passed through in radians, unchanged.
            ext.RotateOrCopy(copy, numCopies, keepRelations,
                centerX, centerY, centerZ, axisX, axisY, axisZ, angleRadians);
        }
        catch
        {
            InvokeVoid(ext, "RotateOrCopy", copy, numCopies, keepRelations,
                centerX, centerY, centerZ, axisX, axisY, axisZ, angleRadians);
        }
    }

    public static void ScaleOrCopy(
        IModelDoc2 doc, bool copy, int numCopies,
        double centerX, double centerY, double centerZ, double scaleFactor)
    {
        var ext = doc.Extension ?? throw new InvalidOperationException("ModelDocExtension is unavailable.");
        try
        {
            ext.ScaleOrCopy(copy, numCopies, centerX, centerY, centerZ, scaleFactor);
        }
        catch
        {
            InvokeVoid(ext, "ScaleOrCopy", copy, numCopies,
                centerX, centerY, centerZ, scaleFactor);
        }
    }

    public static void Stretch(
        IModelDoc2 doc, bool keepRelations,
        double baseX, double baseY, double destX, double destY)
    {
        var ext = doc.Extension ?? throw new InvalidOperationException("ModelDocExtension is unavailable.");
        try
        {
            // Stretch takes only X and Y values for its base and destination, unlike the other
            // three operations, which take 3D points.
            ext.Stretch(keepRelations, baseX, baseY, destX, destY);
        }
        catch
        {
            InvokeVoid(ext, "Stretch", keepRelations, baseX, baseY, destX, destY);
        }
    }

    private static void InvokeVoid(object target, string methodName, params object[] args)
    {
        // The arguments are boxed into an object array and passed in order. InvokeMember wraps an
        // exception thrown by the invoked method in a TargetInvocationException.
        target.GetType().InvokeMember(methodName, BindingFlags.InvokeMethod, null, target, args);
    }
}
