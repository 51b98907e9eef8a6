using SolidWorks.Interop.sldworks;
using Vellafen.FeatureEngine.Base;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Before/after placement of every component. A sketch mutation never intends to move geometry,
/// so any component that moved or turned is reported.
/// </summary>
public static class AssemblyPlacementSnapshot
{
    /// <summary>
    /// 0.001 mm is one micron. Movement at or below it, and turns at or below 0.01°, count as
    /// noise.
    /// </summary>
    public const double MovementToleranceMm = 0.001;
    public const double RotationToleranceDeg = 0.01;

    /// <summary>Transform per component, keyed by NAME.</summary>
    public static IReadOnlyDictionary<string, double[]> Capture(IModelDoc2? doc)
    {
        // Keys are compared case-sensitively. A component with an empty or unreadable name, or no
        // transform, is left out, so Compare never sees it.
        var map = new Dictionary<string, double[]>(StringComparer.Ordinal);
        if (doc is not IAssemblyDoc assembly) return map;

        object[]? comps = null;
        try { comps = assembly.GetComponents(false) as object[]; } catch { }
        if (comps == null) return map;

        foreach (var raw in comps)
        {
            if (raw is not IComponent2 comp) continue;
            string name;
            try { name = comp.Name2 ?? ""; } catch { continue; }
            if (name.Length == 0) continue;
            var t = ComponentTransform.TryGetTransformArray(comp);
            if (t != null) map[name] = t;
        }
        return map;
    }

    /// <summary>Components that moved or rotated beyond noise, largest first.</summary>
    public static List<ComponentDisplacement> Compare(
        IReadOnlyDictionary<string, double[]> before,
        IReadOnlyDictionary<string, double[]> after,
        double toleranceMm = MovementToleranceMm,
        double toleranceDeg = RotationToleranceDeg)
    {
        var moved = new List<ComponentDisplacement>();
        // Only names present in both snapshots are compared. A component that was added or removed
        // is not reported.
        foreach (var (name, postT) in after)
        {
            if (!before.TryGetValue(name, out var preT)) continue;
            // Translation lives at indices 9..11, meters.
            if (preT.Length < 12 || postT.Length < 12) continue;

            var dx = UnitConvert.MetersToMm(postT[9] - preT[9]);
            var dy = UnitConvert.MetersToMm(postT[10] - preT[10]);
            var dz = UnitConvert.MetersToMm(postT[11] - preT[11]);
            var dist = new Vec3(dx, dy, dz).Length;
            var turned = TurnedDegrees(preT, postT);

            // OR, not AND: a pure rotation has zero translation.
            if (dist <= toleranceMm && turned <= toleranceDeg) continue;
            moved.Add(new ComponentDisplacement(name, dist, new Vec3(dx, dy, dz), turned));
        }
        // Millimetres and degrees are added into one ranking score. For example, a 2 mm move
        // (score 2) ranks above a 1.5° pure turn (score 1.5).
        moved.Sort((a, b) => (b.DistanceMm + b.TurnedDeg).CompareTo(a.DistanceMm + a.TurnedDeg));
        return moved;
    }

    /// <summary>Rotation between the two 3x3 blocks, degrees. trace R = 1 + 2cos θ.</summary>
    private static double TurnedDegrees(double[] before, double[] after)
    {
        if (before.Length < 9 || after.Length < 9) return 0;
        double trace = 0;
        // The sum of elementwise products equals trace(Rbeforeᵀ·Rafter), the trace of the relative
        // rotation. Identity against 90° about Z gives trace 1, so cos is 0 and the turn is 90°.
        for (int i = 0; i < 9; i++) trace += before[i] * after[i];
        // Rounding can push the value just past ±1, where Acos would return NaN.
        var cos = Math.Clamp((trace - 1.0) / 2.0, -1.0, 1.0);
        return Math.Acos(cos) * 180.0 / Math.PI;
    }

    /// <summary>Short human summary for a refusal reason or the readback line.</summary>
    public static string Describe(IReadOnlyList<ComponentDisplacement> moved)
    {
        if (moved.Count == 0) return "no component moved";
        var parts = new List<string>(moved.Count);
        foreach (var m in moved)
        {
            // The wording follows the distance. An entry with no movement beyond tolerance is in
            // the list only because it turned, so it says "without moving".
            parts.Add(m.DistanceMm > AssemblyPlacementSnapshot.MovementToleranceMm
                ? $"{m.Component} moved {m.DistanceMm:F2} mm " +
                  $"({m.DeltaMm.X:F2}, {m.DeltaMm.Y:F2}, {m.DeltaMm.Z:F2}) mm" +
                  (m.TurnedDeg > AssemblyPlacementSnapshot.RotationToleranceDeg
                      ? $" and turned {m.TurnedDeg:F2}°" : "")
                : $"{m.Component} turned {m.TurnedDeg:F2}° without moving");
        }
        return string.Join("; ", parts);
    }
}
