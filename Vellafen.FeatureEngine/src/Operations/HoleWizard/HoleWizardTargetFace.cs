using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.HoleWizard;

/// <summary>
/// A wizard hole is placed by a sketch on its target face, so only a planar face can take one.
/// </summary>
internal static class HoleWizardTargetFace
{
    /// <summary>True (with the refusal text) when the face is known not to be planar; an unreadable face is not refused here.</summary>
    public static bool TryRefuse(IFace2? face, out string refusal)
    {
        refusal = string.Empty;
        if (face is null) return false;
        ISurface? surface;
        try { surface = face.GetSurface() as ISurface; }
        catch { return false; }
        if (surface is null) return false;
        bool planar;
        try { planar = surface.IsPlane(); }
        catch { return false; }
        if (planar) return false;

        string kind;
        try { kind = surface.IsCylinder() ? "cylindrical" : surface.IsCone() ? "conical" : surface.IsSphere() ? "spherical" : "curved"; }
        catch { kind = "curved"; }
        refusal = $"The target face is {kind}; a hole wizard hole can only be placed on a planar face.";
        return true;
    }
}
