using Vellafen.FeatureEngine.Context;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;

public sealed partial class FeatureParameterExtractor
{
    /// <summary>
    /// The feature families the parameter readers tell apart, by the feature's type name.
    /// </summary>
    public enum FeatureFamily
    {
        Unknown,
        Extrude,
        CutExtrude,
        Fillet,
        Chamfer,
        Rib,
        ReferencePlane,
        Hole,
        Revolve,
        RevolveBossCut,
        Shell,
        Loft,
        Sweep,
        Draft,
        Mirror,
        SheetMetal,
        Pattern,
        Sketch,
    }

    /// <summary>
    /// The family of a SolidWorks feature type name, tested in the order
    /// <see cref="PopulateFeatureParameters"/> dispatches on; <see cref="FeatureFamily.Unknown"/>
    /// for a null, empty or unrecognised name. A revolve whose type name says it cuts is
    /// <see cref="FeatureFamily.RevolveBossCut"/>; other revolves are <see cref="FeatureFamily.Revolve"/>.
    /// </summary>
    public static FeatureFamily ClassifyFeatureFamily(string? typeName)
    {
        if (string.IsNullOrEmpty(typeName))
            return FeatureFamily.Unknown;
        string t = typeName!;
        if (Is(t, "BossExtrude") || Is(t, "Extrusion") || Is(t, "Boss"))
            return FeatureFamily.Extrude;
        if (Is(t, "CutExtrude") || Is(t, "Cut") || Is(t, "ICE"))
            return FeatureFamily.CutExtrude;
        if (Is(t, "Fillet") || Is(t, "VarFillet") || Is(t, "FaceFillet"))
            return FeatureFamily.Fillet;
        if (Is(t, "Chamfer"))
            return FeatureFamily.Chamfer;
        if (Is(t, "Rib"))
            return FeatureFamily.Rib;
        if (Is(t, "RefPlane"))
            return FeatureFamily.ReferencePlane;
        if (Has(t, "Hole"))
            return FeatureFamily.Hole;
        if (HoleStrategyClassifier.IsRevolveCut(t))
            return FeatureFamily.RevolveBossCut;
        if (Has(t, "Revolve") || Has(t, "Revolution"))
            return FeatureFamily.Revolve;
        if (Is(t, "Shell"))
            return FeatureFamily.Shell;
        if (Has(t, "Pattern") || Is(t, "MirrorPattern"))
            return Is(t, "MirrorPattern") ? FeatureFamily.Mirror : FeatureFamily.Pattern;
        if (Has(t, "Mirror"))
            return FeatureFamily.Mirror;
        if (Has(t, "Loft") || Has(t, "Blend"))
            return FeatureFamily.Loft;
        if (Has(t, "Sweep"))
            return FeatureFamily.Sweep;
        if (Has(t, "Draft"))
            return FeatureFamily.Draft;
        if (Has(t, "SheetMetal") || Has(t, "Flange"))
            return FeatureFamily.SheetMetal;
        if (Has(t, "Sketch"))
            return FeatureFamily.Sketch;
        return FeatureFamily.Unknown;
    }

    /// <summary>
    /// The label for a sheet-metal BendAllowanceType code, kept with the code so the two travel together.
    /// </summary>
    internal static string GetBendAllowanceTypeName(int type) => $"BendAllowanceType_{type}";

    private static bool Is(string typeName, string expected) =>
        string.Equals(typeName, expected, StringComparison.OrdinalIgnoreCase);

    private static bool Has(string typeName, string part) =>
        typeName.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
}
