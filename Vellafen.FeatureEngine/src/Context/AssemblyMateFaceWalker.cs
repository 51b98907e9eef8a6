/*
 * Turns two component names and face-role descriptors into a pair of assembly-context face PIDs
 * for a mate. Each component is resolved first, then every solid-body face of its part is
 * classified as planar, cylindrical or conical, filtered by the requested role, and packed into a
 * candidate with a transformed direction, rounded box centre, area, radius and PID. The two
 * candidate lists go to the entity resolver, which picks the pair, and its verdict, confidence and
 * alternatives come back unchanged in a DescriptorResolution.
 */
using Vellafen.FeatureEngine.Base;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Enumerates cylindrical/planar/conical faces on resolved components and
/// resolves mate descriptors to Face2 PIDs.
/// </summary>
public static class AssemblyMateFaceWalker
{
    /// <summary>
    /// Caps how many faces are visited for one component; the counter runs across all of that
    /// component's solid bodies, not per body.
    /// </summary>
    private const int MaxFacesPerComponent = 800;

    /// <summary>
    /// Resolves a validated pair descriptor to two Face2-PID mate entities.
    /// Returns the picked vocabulary pair (or ambiguity/miss diagnostics).
    /// </summary>
    public static DescriptorResolution ResolvePair(
        IModelDoc2 assemblyDoc,
        MateKind kind,
        string? component1,
        string? role1,
        string? component2,
        string? role2)
    {
        // The first component is resolved and checked before the second is tried, so a failure
        // reports only the first bad name, with confidence 0.
        var c1 = AssemblyComponentResolver.ResolveComponent(assemblyDoc, component1);
        if (c1.Error is not null || c1.Component is null)
        {
            var msg = $"Could not resolve component '{component1}': {c1.Error?.UserFacingMessage ?? "not found"}.";
            return new DescriptorResolution(false, null, null, 0, false, msg);
        }

        var c2 = AssemblyComponentResolver.ResolveComponent(assemblyDoc, component2);
        if (c2.Error is not null || c2.Component is null)
        {
            var msg = $"Could not resolve component '{component2}': {c2.Error?.UserFacingMessage ?? "not found"}.";
            return new DescriptorResolution(false, null, null, 0, false, msg);
        }

        // Role text that is blank or not in the vocabulary parses to a null RequiredKind, so it
        // matches faces of every kind.
        return ResolvePair(assemblyDoc, kind, c1.Component, MateFaceRole.Parse(role1), c2.Component, MateFaceRole.Parse(role2));
    }

    /// <inheritdoc cref="ResolvePair(IModelDoc2,MateKind,string?,string?,string?,string?)" />
    public static DescriptorResolution ResolvePair(
        IModelDoc2 assemblyDoc,
        MateKind kind,
        IComponent2 comp1,
        MateFaceRole role1,
        IComponent2 comp2,
        MateFaceRole role2)
    {
        var list1 = EnumerateCandidates(assemblyDoc, comp1, role1);
        var list2 = EnumerateCandidates(assemblyDoc, comp2, role2);

        // Both sides need at least one candidate; the message reports both counts so the caller
        // can see which component came up empty.
        if (list1.Count == 0 || list2.Count == 0)
        {
            var reason =
                $"No matable {DescribeRole(role1)}/{DescribeRole(role2)} faces found on the components " +
                $"(component1 candidates={list1.Count}, component2 candidates={list2.Count}). " +
                "Provide explicit entity PIDs.";
            return new DescriptorResolution(false, null, null, 0, false, reason);
        }

        // Choosing the pair, and deciding whether it is ambiguous, is left to SelectPair; its
        // reason and alternatives are passed through as they are.
        var pick = MateEntityResolver.SelectPair(kind, list1, list2);
        if (!pick.Resolved)
            return new DescriptorResolution(false, null, null, 0, false, pick.Reason);

        return new DescriptorResolution(
            true,
            pick.FaceId1,
            pick.FaceId2,
            pick.Confidence,
            pick.Ambiguous,
            pick.Reason,
            pick.Alternatives);
    }

    /// <summary>All matching semantic faces across a component's solid bodies.</summary>
    public static IReadOnlyList<MateFaceCandidate> EnumerateCandidates(
        IModelDoc2 assemblyDoc, IComponent2 comp, MateFaceRole role)
    {
        // Always returns a list, never null; on an exception the faces collected so far are kept.
        var list = new List<MateFaceCandidate>();
        try
        {
            if (comp.GetModelDoc2() is not IModelDoc2 compDoc)
                return list;
            // Only part documents contribute faces; a component whose model is an assembly yields
            // an empty list.
            if (compDoc is not IPartDoc part)
                return list;

            var xf = ComponentTransform.TryGetTransformArray(comp);
            var bodies = part.GetBodies2((int)swBodyType_e.swSolidBody, false) as object[];
            if (bodies is null)
                return list;

            int faceCount = 0;
            foreach (var b in bodies)
            {
                if (b is not IBody2 body)
                    continue;
                if (body.GetFaces() is not object[] faces)
                    continue;

                foreach (var f in faces)
                {
                    // Once the shared counter passes the cap, the inner loop breaks, and each
                    // remaining body also stops at its first face because the counter keeps
                    // growing.
                    if (faceCount++ > MaxFacesPerComponent)
                        break;

                    if (f is not IFace2 face)
                        continue;

                    var cand = TryBuildCandidate(assemblyDoc, comp, face, f, xf, role);
                    if (cand is not null)
                        list.Add(cand);
                }
            }
        }
        catch
        {
            // a component that fails to enumerate contributes nothing; caller gets what was collected
        }

        return list;
    }

    private static MateFaceCandidate? TryBuildCandidate(
        IModelDoc2 assemblyDoc,
        IComponent2 comp,
        IFace2 face,
        object faceObj,
        double[]? xf,
        MateFaceRole role)
    {
        object? surfObj;
        try
        {
            surfObj = face.GetSurface();
            if (surfObj is not ISurface surf)
                return null;

            // The checks short-circuit, so at most one of the three flags is true; a query that
            // throws counts as false.
            var isPlane = SafeBool(() => surf.IsPlane());
            var isCyl = !isPlane && SafeBool(() => surf.IsCylinder());
            var isCone = !isPlane && !isCyl && SafeBool(() => surf.IsCone());
            if (!isPlane && !isCyl && !isCone)
                return null;

            var kind = isCyl ? FaceKind.Cylindrical : isCone ? FaceKind.Conical : FaceKind.Planar;

            // A role with a required kind drops faces of any other kind; a null kind accepts all
            // three.
            if (role.RequiredKind is { } req && req != kind)
                return null;

            var box = SafeArr(() => face.GetBox() as double[]);
            if (box is null || box.Length < 6)
                return null;

            // The box holds the minimum corner then the maximum corner, so each centre coordinate
            // is a midpoint: a box from (0, 0, 0) to (0.02, 0.01, 0.004) centres at (0.01, 0.005,
            // 0.002).
            var localBoxCenter = new Vec3(
                (box[0] + box[3]) / 2,
                (box[1] + box[4]) / 2,
                (box[2] + box[5]) / 2);
            var assemBoxCenter = ComponentTransform.TransformPoint(xf, localBoxCenter);

            var areaMm2 = SafeArea(face);
            if (areaMm2 is null)
                return null;

            double radiusMm = 0;
            Vec3 localDir;
            Vec3 localPos;

            // For cylinders and cones the stored direction is the axis mapped through the
            // component transform and normalized; planar faces use their transformed normal
            // instead.
            if (isCyl)
            {
                if (!TryCylinderGeometry(surf, out localDir, out localPos, out var radiusM))
                    return null;
                localPos = ComponentTransform.TransformDirection(xf, localDir);
                localDir = localPos.Normalized();
                radiusMm = UnitConvert.MetersToMm(radiusM);
            }
            else if (isCone)
            {
                if (!ConeGeometry.TryRead(surf, out var ax, out localPos, out var baseRadiusM, out _))
                    return null;
                localPos = ComponentTransform.TransformDirection(xf, ax);
                localDir = localPos.Normalized();
                // A cone reports its base radius, converted to millimetres like the cylinder
                // radius.
                radiusMm = UnitConvert.MetersToMm(baseRadiusM);
            }
            else
            {
                var n = SafeArr(() => face.Normal as double[]);
                if (n is null || n.Length < 3)
                    return null;
                localPos = ComponentTransform.TransformDirection(xf, new Vec3(n[0], n[1], n[2]));
                localDir = localPos.Normalized();
            }

            // A face with no assembly-level PID is dropped, because the mate step selects entities
            // only through PIDs.
            var assemPid = ComponentTransform.TryGetAssemblyPid(assemblyDoc, comp, faceObj);
            if (string.IsNullOrEmpty(assemPid))
                return null;

            // The centre and radius are rounded to 4 decimals and the area to 2, so an area of
            // 314.15926 mm² is stored as 314.16; planar faces keep radius 0.
            return new MateFaceCandidate(
                kind,
                localDir,
                new Vec3(Round(assemBoxCenter.X), Round(assemBoxCenter.Y), Round(assemBoxCenter.Z)),
                Math.Round(areaMm2.Value, 2),
                Math.Round(radiusMm, 4),
                assemPid);
        }
        catch
        {
            // Any COM failure while building a candidate drops only this face; enumeration goes on
            // with the next one.
            return null;
        }
    }

    internal static bool TryCylinderGeometry(ISurface surf, out Vec3 axisDir, out Vec3 pointOnAxis, out double radiusM) =>
        CylinderGeometry.TryRead(surf, out axisDir, out pointOnAxis, out radiusM);

    /// <summary>
    /// Turns an exception from a surface query into false, so a face that cannot be classified is
    /// treated as not matching.
    /// </summary>
    private static bool SafeBool(Func<bool> f)
    {
        try
        {
            return f();
        }
        catch
        {
            return false;
        }
    }

    private static double[]? SafeArr(Func<double[]?> f)
    {
        try
        {
            return f();
        }
        catch
        {
            return null;
        }
    }

    private static double? SafeArea(IFace2 face)
    {
        try
        {
            // GetArea returns square metres; multiplying by 1e6 gives square millimetres, so
            // 0.0001 m² becomes 100 mm².
            return face.GetArea() * 1e6;
        }
        catch
        {
            return null;
        }
    }

    private static double Round(double v) => Math.Round(v, 4);

    /// <summary>
    /// Used only in the no-candidates message; a role without a required kind is shown as "any".
    /// </summary>
    private static string DescribeRole(MateFaceRole r) =>
        r.RequiredKind switch
        {
            FaceKind.Cylindrical => "cylindrical",
            FaceKind.Planar => "planar",
            FaceKind.Conical => "conical",
            _ => "any"
        };

    /// <summary>Outcome of descriptor pair resolution.</summary>
    public sealed record DescriptorResolution(
        bool Resolved,
        string? Pid1,
        string? Pid2,
        double Confidence,
        bool Ambiguous,
        string Reason,
        IReadOnlyList<MatePairOption>? Alternatives = null);
}
