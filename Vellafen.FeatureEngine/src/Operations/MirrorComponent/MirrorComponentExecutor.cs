using SolidWorks.Interop.sldworks;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.MirrorComponent;

/// <summary>
/// Mirrors already-inserted component instances about a reference plane or planar face, leaving
/// the originals in place, through <c>IAssemblyDoc.MirrorComponents3</c>. The result is either a
/// set of mirrored instances of the same parts or a set of new opposite-hand parts.
///
/// Every added instance is measured: its bounding-box centre is compared with the reflection of
/// its source's box centre through the plane, and that offset is reported per instance. A call
/// that adds no instance, or whose added instances mirror no source, is reported as a silent
/// failure.
/// </summary>
public sealed class MirrorComponentExecutor : FeatureOperatorBase<MirrorComponentSpec>
{
    // Tolerance reported for each instance's box-centre offset from the reflection.
    private const double BoxCentreToleranceMm = 0.01;

    /// <summary>
    /// Zero selects with no selection mark.
    /// </summary>
    private const int NoMark = 0;

    // ISurface.PlaneParams is the six-element plane definition: the normal's three components
    // followed by a point on the plane.
    private const int PlaneParamsLength = 6;

    // Import options passed to MirrorComponents3 for the opposite-hand part.
    private const int OppositeHandTransfer = 159;

    protected override GeometricEffect ExpectedEffect => GeometricEffect.AddsMaterial;

    protected override PreconditionResult CheckPreconditions(IModelDoc2? doc, MirrorComponentSpec spec)
    {
        // A null document and a part or drawing are both rejected, because MirrorComponents3
        // exists only on IAssemblyDoc.
        if (doc is null || !DocumentContext.IsAssembly(doc))
        {
            return PreconditionResult.Fail(
                FeatureEngineErrors.RequiresAssembly("mirror_component"),
                "Open or activate an Assembly, insert the component, then retry.");
        }

        return PreconditionResult.Ok();
    }

    protected override IOperationResult ExecuteCore(IModelDoc2 doc, MirrorComponentSpec spec)
    {
        var assembly = (IAssemblyDoc)doc;
        var (sources, inventoryError) =
            ComponentInventory.Resolve(doc, spec.ComponentPaths);
        if (inventoryError is not null)
        {
            return inventoryError;
        }

        var (plane, planeError) = ResolveMirrorPlane(doc, spec.MirrorPlaneName);
        if (planeError is not null)
        {
            return planeError;
        }

        // The inventory is taken before the call, so the instances the call adds can be told
        // apart from the ones already in the assembly.
        var mirrors = ComponentInventory.Take(assembly);
        var mates = new FeatureCountGuard(doc);
        var errors = SwErrorMessages.Open();

        // MirrorComponents3 takes a Component2 array, so the resolved sources are cast. sources[0]
        // is read below, so this relies on the inventory having resolved at least one component
        // whenever it returns no error.
        var componentArray = sources.Cast<Component2>().ToArray();
        // New opposite-hand part files are saved next to the first source's file. A null directory
        // becomes an empty folder string.
        var saveIntoFolder = Path.GetDirectoryName(sources[0].GetPathName()) ?? "";

        // The plain mirror and the opposite-hand part are two different requests: only the
        // component list for the requested one is passed.
        assembly.MirrorComponents3(
            plane.Entity,
            spec.Opposite ? null : componentArray,
            spec.Opposite ? null : Enumerable.Repeat((int)spec.Orientation, componentArray.Length).ToArray(),
            false,
            spec.Opposite ? componentArray : null,
            false,
            null,
            1,
            spec.OppositeHandSuffix,
            saveIntoFolder,
            OppositeHandTransfer,
            false,
            true,
            false);
        // The selection is cleared so that no selection this call made carries into later
        // operations or into the restore step.
        doc.ClearSelection2(true);

        // The restore point is registered before any verification, so a call that later reports a
        // silent failure can still be undone by deleting the feature it added.
        var mirrorFeature = mates.FindNewFeatureName();
        if (mirrorFeature is not null)
        {
            RegisterRestorePoint(
                $"delete the mirror feature '{mirrorFeature}' this call created",
                () =>
                {
                    FeatureErrorScanner.TryDeleteFeatureByName(doc, mirrorFeature, AbsorbedSubFeatures.Keep);
                    // The restore only counts as done when the feature can no longer be found by
                    // name after the delete attempt.
                    return FeatureLookup.ByName(doc, mirrorFeature) is null;
                });
        }

        // The rebuild runs before reading back the added components and their box centres, so the
        // measured positions reflect the mirror.
        RebuildDeferral.RebuildForReadBack(doc);
        var mirroredComponents = mirrors.AddedIn(assembly);
        if (mirroredComponents.Count == 0)
        {
            // No added component is treated as failure even though the API call itself returned
            // normally. The error text comes from the SolidWorks messages collected since the call
            // began.
            return OperationResult.SilentFailure(
                $"MirrorComponents3 added no instance for {sources.Count} source component(s): " +
                $"{errors.Reported()}.",
                0);
        }

        var addedCentres = ComponentInventory.BoxCentres(mirroredComponents);
        var placements = ComponentInventory.BoxCentres(sources)
            .Select(source => Placement(source, addedCentres, plane, spec.Opposite))
            .OfType<MirroredPlacement>().ToList();

        if (placements.Count == 0)
        {
            return OperationResult.SilentFailure(
                $"No added instance {(spec.Opposite ? "with a new opposite-hand file" : "of the same file")} " +
                $"mirrors any source component.",
                0);
        }

        return Mirrored(spec, sources, placements);
    }

    /// <summary>
    /// The added instance this source mirrored onto, if any: among the added instances of the
    /// source's own file (or, for an opposite-hand mirror, of a different file), the one whose box
    /// centre lies closest to the reflection of the source's box centre through the plane. The
    /// distance between the two is the reported offset.
    /// </summary>
    private static MirroredPlacement? Placement(
        LocatedComponent source, IReadOnlyList<LocatedComponent> added,
        MirrorPlane plane, bool opposite)
    {
        // Where the source's box centre reflects to through the mirror plane.
        var expectedCentre = ReflectThroughPlane(source.At, plane.Origin, plane.Normal);

        // For a plain mirror only added instances of the source's own file qualify; for an
        // opposite-hand mirror only instances of a different file do. Closest to the reflected
        // centre wins, and two sources may pick the same added instance.
        var matches = added
            .Where(candidate => opposite != ComponentInventory.SharesFile(
                candidate.Component, source.Component))
            .OrderBy(candidate => candidate.At.DistanceTo(expectedCentre))
            .Take(1).ToList();
        // Take(1) leaves at most one candidate, so a source with no candidate of the right file
        // kind gets no placement and is reported under "Not mirrored" rather than failing the
        // call.
        if (matches is not [var closest])
        {
            return null;
        }

        return new MirroredPlacement(source.Component, closest.Component,
            UnitConvert.MetersToMm(closest.At.DistanceTo(expectedCentre)));
    }

    private static IOperationResult Mirrored(
        MirrorComponentSpec spec,
        IReadOnlyList<IComponent2> sources,
        IReadOnlyList<MirroredPlacement> placements)
    {
        var subject = "mirror_component";

        // Every match in the message, not just the first.
        var lines = placements.Select(p => spec.Opposite
            ? $"{p.Source.Name2} -> {p.Mirror.Name2} " +
              $"({OppositeHandFile.Describe(p.Source.GetPathName(), spec.OppositeHandSuffix, p.Mirror.GetPathName())})"
            : $"{p.Source.Name2} -> {p.Mirror.Name2}");
        // ReferenceEquals matches sources by the same object references that were passed to
        // Placement, so a source is listed as unmatched only when no placement was built from it.
        var unmatched = sources.Where(source => placements.All(p => !ReferenceEquals(p.Source, source)))
            .Select(source => source.Name2).ToList();
        var receipt = new List<VerificationEvidence>
        {
            BatchReadbackEvidence.Count(subject, "", "mirrored instances",
                spec.ComponentPaths.Count, placements.Count),
        };
        receipt.AddRange(BatchReadbackEvidence.For(subject, "", "box-centre offset from the reflection",
            placements.Select(p => new BatchItemMeasurement(
                p.Mirror.Name2, null, p.OffsetMm, 0d, true, BoxCentreToleranceMm)), "mm"));
        return new OperationResult
        {
            Success = true,
            UserFacingMessage =
                $"Mirrored about '{spec.MirrorPlaneName}' " +
                $"({(spec.Opposite ? "opposite-hand parts" : "mirrored instances of the same parts")}): " +
                $"{string.Join("; ", lines)}. " +
                $"Each mirror's bounding-box centre was measured at the reflection of its source's. " +
                $"Mirrored instances carry no mates.{(spec.Opposite ? " Each new part file takes no material and no appearance from its source." : "")}" +
                (unmatched.Count > 0
                    ? $" Not mirrored: {string.Join(", ", unmatched)}."
                    : ""),
            FeatureName = placements[0].Mirror.Name2,
            FeatureCountDelta = placements.Count,
            MutationReceipt = BatchReadbackEvidence.Merge(subject, true, receipt),
        };
    }

    /// <summary>Reflect a point through a plane given as an origin on it and a unit normal.</summary>
    internal static Vec3 ReflectThroughPlane(Vec3 point, Vec3 planeOrigin, Vec3 unitNormal)
    {
        // Signed distance from the plane to the point, measured along its normal; the reflection
        // moves the point back through the plane by twice that distance.
        var alongNormal = (point.X - planeOrigin.X) * unitNormal.X +
                              (point.Y - planeOrigin.Y) * unitNormal.Y +
                              (point.Z - planeOrigin.Z) * unitNormal.Z;
        // Worked example: with the plane x = 0 and normal (1,0,0), the point (3,2,1) has
        // alongNormal 3 and reflects to (3−6, 2, 1) = (−3,2,1).
        return new Vec3(
            point.X - (2 * alongNormal * unitNormal.X),
            point.Y - (2 * alongNormal * unitNormal.Y),
            point.Z - (2 * alongNormal * unitNormal.Z));
    }

    /// <summary>
    /// Resolves the mirror plane to what MirrorComponents3 takes (the bare plane) and to a plane
    /// frame — an origin on it and its unit normal — in assembly space. A reference plane carries
    /// both directly; a face does not, so its own frame is read and, when the face belongs to a
    /// component, carried into assembly space by that component's transform.
    /// </summary>
    private static (MirrorPlane Plane, IOperationResult? Failure) ResolveMirrorPlane(
        IModelDoc2 doc, string planeName)
    {
        // The selection is cleared both before and after, so the plane lookup neither picks up nor
        // leaves behind a user selection. GetSelectedObject6(1, -1) reads the first selected item
        // under any mark.
        doc.ClearSelection2(true);
        var selected = PreselectedReference.TrySelect(doc, planeName, NoMark, PreselectedReference.PlaneTypes)
            ? ((ISelectionMgr)doc.SelectionManager).GetSelectedObject6(1, -1)
            : null;
        doc.ClearSelection2(true);
        if (selected is null)
        {
            return (default, OperationResult.PreconditionFailed(
                PreselectedReference.NotResolved(
                    "mirror plane", planeName, PreselectedReference.PlaneTypes),
                "Use \"Right Plane\"/\"Top Plane\"/\"Front Plane\", a reference-plane name from list_features, or a planar face pid."));
        }

        // A selection that resolves but is neither a reference plane nor a planar surface, such as
        // an edge or a curved face, gets its own message.
        if (PlaneFrame(selected) is not { } frame)
        {
            return (default, OperationResult.PreconditionFailed(
                $"'{planeName}' resolved to something that is not a reference plane or a planar face.",
                "Pass a reference plane or a planar face."));
        }

        return (new MirrorPlane(selected, frame.Origin, frame.Normal), null);
    }

    /// <summary>
    /// A plane's frame, in assembly space: its origin and its unit normal.
    ///
    /// A reference plane carries its frame as a transform: the origin is read from its
    /// translation and the normal from the third row of its rotation.
    ///
    /// A planar face does not expose a frame; its six-element plane params are its normal followed
    /// by a point on it, and when the face belongs to a component both are carried into assembly
    /// space by that component's transform.
    ///
    /// Returns null for anything that is not a plane, or not planar.
    /// </summary>
    private static (Vec3 Origin, Vec3 Normal)? PlaneFrame(object selected)
    {
        // A reference plane may be selected either as the plane itself or as its feature, so both
        // are tried. The transform array must hold at least twelve values: rows 6..8 give the
        // normal and 9..11 the origin.
        if ((selected as IRefPlane ?? (selected as IFeature)?.GetSpecificFeature2() as IRefPlane)
            is { Transform: { ArrayData: double[] frame } } && frame.Length >= 12)
        {
            // The normal is normalised here because ReflectThroughPlane assumes a unit normal.
            // With a normal of length 2 the reflection would move the point four times its
            // distance instead of twice.
            return (new Vec3(frame[9], frame[10], frame[11]),
                    new Vec3(frame[6], frame[7], frame[8]).Normalized());
        }

        if (selected is IFace2 face && face.GetSurface() is ISurface surface &&
            surface.IsPlane() && surface.PlaneParams is double[] plane &&
            plane.Length >= PlaneParamsLength)
        {
            // A face picked inside a component reports its plane in that part's own space. With no
            // component, the transform values stay null and the face's params are passed to
            // TransformPoint and TransformDirection as they are.
            var transform = (selected as IEntity)?.GetComponent() as IComponent2;
            var transformValues = transform is null
                ? null
                : ComponentTransform.TryGetTransformArray(transform);
            return (ComponentTransform.TransformPoint(
                        transformValues, new Vec3(plane[3], plane[4], plane[5])),
                    ComponentTransform.TransformDirection(
                        transformValues, new Vec3(plane[0], plane[1], plane[2])).Normalized());
        }

        return null;
    }

    internal readonly record struct MirrorPlane(object Entity, Vec3 Origin, Vec3 Normal);
    private readonly record struct MirroredPlacement(
        IComponent2 Source, IComponent2 Mirror, double OffsetMm);
}
