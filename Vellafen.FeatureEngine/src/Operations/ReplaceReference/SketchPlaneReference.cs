using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.ReplaceReference;

/// <summary>
/// What a sketch is currently attached to, as GetReferenceEntity reports it, with a readable label for messages.
/// </summary>
public readonly record struct SketchPlaneAnchor(object? Entity, int EntityType, string Label);

public static class SketchPlaneReference
{
    public const string Unreadable = "an unreadable reference";

    /// <summary>
    /// This never throws. A null sketch or a failing API call gives the Unreadable label, with type
    /// 0 and a null entity.
    /// </summary>
    public static SketchPlaneAnchor Read(ISketch sketch)
    {
        if (sketch is null)
        {
            return new SketchPlaneAnchor(null, 0, Unreadable);
        }

        object? entity = null;
        var type = 0;
        try
        {
            // The ref parameter receives the swSelectType_e value of the reference. It stays 0 if
            // the call throws.
            entity = sketch.GetReferenceEntity(ref type);
        }
        catch (Exception e)
        {
            ReplaceReferenceDiagnostics.Unread("ISketch.GetReferenceEntity", e);
        }

        return new SketchPlaneAnchor(entity, type, Label(sketch, entity, type));
    }

    public static string Label(ISketch sketch, object? entity, int entityType)
    {
        // A standard plane recognised from the sketch's frame comes first: the reference type alone cannot tell
        // one standard plane from another.
        if (SketchDatum.TryReadFrame(sketch) is { } frame
            && StandardPlaneConvention.IdentifyStandardPlane(frame.OriginM, frame.XAxis, frame.YAxis) is { } name)
        {
            return StandardPlaneNames.Normalize(name);
        }

        // Only faces and datum planes get specific wording. Any other type with a null entity
        // reads as unreadable.
        var label = entityType switch
        {
            (int)swSelectType_e.swSelFACES => "a model face",
            (int)swSelectType_e.swSelDATUMPLANES => "a reference plane",
            _ => entity is null ? Unreadable : "a reference entity",
        };

        // With no recognised plane, the frame's normal is what can be stated instead of a bare "reference entity".
        return SketchDatum.TryReadFrame(sketch) is { } off ? label + " with normal " + FormatNormal(off) : label;
    }

    private static string FormatNormal(SketchDatum.Frame frame)
    {
        // Normal = X × Y, normalised. For example X=(1,0,0) and Y=(0,1,0) give (0, 0, 1).
        var normal = Cross(frame.XAxis, frame.YAxis).Normalized();
        return $"({normal.X:0.###}, {normal.Y:0.###}, {normal.Z:0.###})";
    }

    private static Vec3 Cross(Vec3 a, Vec3 b) =>
        new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
}
