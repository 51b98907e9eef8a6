using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Drafting;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Model;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// Reads one model's geometry for the drawing layout into a compact, rounded
/// <see cref="ModelGeometryIndex"/>.
/// </summary>
/// <remarks>
/// <para>
/// Everything here is read from the model itself. A fact that could not be read is <c>null</c>;
/// callers must treat absent as unknown, never as zero or none.
/// </para>
/// <para>
/// The face/body walk and the hole scan are paid once here, so the drawing then answers from
/// the finished index instead of walking the body again.
/// </para>
/// </remarks>
public sealed partial class ModelGeometryIndexReader
{
    private const bool ExcludeReferencePlanesFromComponentBox = false;
    private const bool ExcludeSketchesFromComponentBox = false;

    /// <summary>Decimals every length in the index is rounded to.</summary>
    private const int RoundedLengthDecimals = 3;

    /// <summary>Smallest cylinder radius indexed.</summary>
    private const double MinimumBoreRadiusMm = 0.5;

    /// <summary>Largest cylinder radius indexed.</summary>
    private const double MaximumBoreRadiusMm = 250d;

    /// <summary>Smallest planar face area indexed as an angled face.</summary>
    private const double MinimumAngledFaceAreaMm2 = 25d;

    /// <summary>Margin allowed when judging whether a feature lies inside the envelope.</summary>
    private const double InternalFeatureMarginMm = 0.01;

    // ---------------------------------------------------------------
    // THE ARRANGEMENT
    // ---------------------------------------------------------------

    /// <summary>
    /// The assembly's components, read from the assembly itself.
    /// </summary>
    /// <remarks>
    /// Components are keyed by path, so two instances of one saved part are one component with
    /// two instances, which keeps the manifest small. A part model has no components and is
    /// left alone.
    /// </remarks>
    private static void ReadComponents(SolidWorks.Interop.sldworks.IModelDoc2 doc, ModelGeometryIndex index)
    {
        // A part document has no components; only an assembly goes on past this point.
        if (doc is not SolidWorks.Interop.sldworks.IAssemblyDoc assembly)
            return;

        // The exploded-view flag is read before the component walk, so it is still recorded when
        // that walk fails.
        try { index.HasExplodedView = assembly.GetExplodedViewCount() > 0; }
        catch (Exception ex) { index.Diagnostics.Add("exploded-view count unavailable — " + ex.GetType().Name + ": " + ex.Message); }

        object[]? raw;
        // The false argument asks for top-level components only.
        try { raw = assembly.GetComponents(false) as object[]; }
        catch (Exception ex) { index.Diagnostics.Add("component walk unavailable — " + ex.GetType().Name + ": " + ex.Message); return; }

        var byPath = new Dictionary<string, IndexedComponent>(StringComparer.OrdinalIgnoreCase);
        var ordered = new List<(SolidWorks.Interop.sldworks.IComponent2 Raw, IndexedComponent Indexed)>();
        // A null answer from the walk is treated as no components rather than as a failure.
        foreach (var entry in raw ?? [])
        {
            if (entry is not SolidWorks.Interop.sldworks.IComponent2 component) continue;
            var indexed = ReadComponent(component);
            if (indexed is null) continue;

            // Components without a resolvable path are keyed by name instead, so two unresolved
            // instances sharing a name also fold into one entry.
            var key = indexed.Path ?? indexed.Name;
            if (byPath.TryGetValue(key, out var existing))
            {
                // A repeated path adds an instance to the first entry instead of a new component,
                // so only the first instance's box, configuration and description are kept.
                existing.InstanceCount++;
                // The merged entry counts as top level if either instance is: one top-level
                // instance and one nested gives true, and two unknowns stay null.
                existing.TopLevel = AnyAtTheTop(existing.TopLevel, indexed.TopLevel);
                continue;
            }

            byPath[key] = indexed;
            index.Components.Add(indexed);
            // Only the first instance of each path is kept with its live component, so later
            // instances are never asked for description, part type or features.
            ordered.Add((component, indexed));
        }

        // Descriptions and part types are read for the first components only, so a large
        // assembly asks a bounded number of them.
        foreach (var entry in ordered.Take(MaxFeaturesPerComponent))
        {
            // Either read failing adds a diagnostic and leaves that fact null; it never stops the
            // loop.
            ReadDescription(entry.Raw, entry.Indexed, index);
            ReadPartType(entry.Raw, entry.Indexed, index);
        }

        // Features are walked in ordinal name order rather than assembly order, so which
        // components fall under the whole-index ceiling is the same from one read to the next.
        foreach (var entry in ordered.OrderBy(entry => entry.Indexed.Name, StringComparer.Ordinal))
            ReadComponentFeatures(entry.Raw, entry.Indexed, index);
    }

    /// <summary>The component's description, read best-effort.</summary>
    private static void ReadDescription(
        SolidWorks.Interop.sldworks.IComponent2 component,
        IndexedComponent indexed,
        ModelGeometryIndex index)
    {
        try { indexed.Description = AssemblyPartOriginReader.DescriptionOf(component); }
        catch (Exception ex) { index.Diagnostics.Add($"description of '{indexed.Name}' unavailable — {ex.GetType().Name}: {ex.Message}"); }
    }

    /// <summary>The proven part type of a component, read best-effort.</summary>
    private static void ReadPartType(
        SolidWorks.Interop.sldworks.IComponent2 component,
        IndexedComponent indexed,
        ModelGeometryIndex index)
    {
        // A suppressed component, or a sub-assembly, is not a part in its own right.
        if (indexed.Suppressed || indexed.IsSubAssembly) return;

        try { indexed.PartType = PartTypeDetector.ProvenTypeOf(component); }
        catch (Exception ex) { index.Diagnostics.Add($"part type of '{indexed.Name}' unavailable — {ex.GetType().Name}: {ex.Message}"); }
    }

    /// <summary>
    /// Reads one component's own feature tree into the index as <see cref="IndexedFeature"/>.
    /// </summary>
    /// <remarks>
    /// The walk is bounded per component and for the whole index. Suppressed components are
    /// skipped. A component whose tree cannot be reached is disclosed as a diagnostic rather
    /// than passed over silently.
    /// </remarks>
    private static void ReadComponentFeatures(
        SolidWorks.Interop.sldworks.IComponent2 component,
        IndexedComponent indexed,
        ModelGeometryIndex index)
    {
        // Once the index already holds MaxComponentFeatures features, from the model's own tree or
        // from earlier components, every later component is skipped without a diagnostic.
        if (indexed.Suppressed || index.Features.Count >= MaxComponentFeatures) return;

        SolidWorks.Interop.sldworks.IFeature? feature;
        // GetModelDoc2 can answer null; that gives a null first feature and the
        // lightweight/unresolved diagnostic below, not an exception.
        try { feature = (component.GetModelDoc2() as SolidWorks.Interop.sldworks.IModelDoc2)?.FirstFeature() as SolidWorks.Interop.sldworks.IFeature; }
        catch (Exception ex)
        {
            index.Diagnostics.Add($"features of '{indexed.Name}' unavailable — {ex.GetType().Name}: {ex.Message}");
            return;
        }

        if (feature is null)
        {
            index.Diagnostics.Add($"'{indexed.Name}' answered no feature tree, so nothing it is made of can be detailed, welded or labelled on this drawing — it is lightweight or unresolved in this session");
            return;
        }

        var walked = 0;
        // Two caps apply: 40 features walked per component, and 400 features in the whole index.
        // Every feature walked counts towards the 40, including ones that produce no entry.
        while (feature is not null && walked < MaxFeaturesPerComponent && index.Features.Count < MaxComponentFeatures)
        {
            walked++;
            // Order continues from the features already indexed, so component features number on
            // after the model's own tree.
            var indexedFeature = ComponentFeature(feature, indexed, index.Features.Count + 1);
            if (indexedFeature is not null) index.Features.Add(indexedFeature);

            try { feature = feature.GetNextFeature() as SolidWorks.Interop.sldworks.IFeature; }
            catch (Exception ex)
            {
                index.Diagnostics.Add($"feature walk of '{indexed.Name}' stopped early — {ex.GetType().Name}: {ex.Message}");
                break;
            }
        }
    }

    /// <summary>
    /// Returns null for an unnamed or untyped feature, or when either read throws; the caller still
    /// counts it as walked.
    /// </summary>
    private static IndexedFeature? ComponentFeature(SolidWorks.Interop.sldworks.IFeature feature, IndexedComponent owner, int order)
    {
        string name, type;
        try
        {
            name = feature.Name ?? "";
            type = feature.GetTypeName2() ?? "";
        }
        catch { return null; }

        // Unlike the model's own features, a component feature also needs a type name to be kept.
        if (name.Length == 0 || type.Length == 0) return null;

        // The component's own box and position stand for the feature's.
        return new IndexedFeature
        {
            Name = name,
            TypeName = type,
            Kind = FeatureKindVocabulary.Classify(type, name),
            Order = order,
            ComponentName = owner.Name,
            Extents = owner.Extents,
            Centroid = owner.Position,
            MeasuredAsItsComponent = true,
            InsideEnvelope = true,
        };
    }

    /// <summary>True when either instance stands at the top level; otherwise whichever answer is known.</summary>
    private static bool? AnyAtTheTop(bool? one, bool? other)
        => one == true || other == true ? true : one ?? other;

    /// <summary>
    /// One component read into the index shape — its name, where it resolves from, how it is
    /// configured, where it stands in the assembly and how big it is there. Null when the
    /// component cannot be named.
    /// </summary>
    /// <remarks>
    /// Every optional fact is its own best-effort read: a component that will not answer one
    /// question still reports the rest, and an unanswered question stays null.
    /// </remarks>
    internal static IndexedComponent? ReadComponent(SolidWorks.Interop.sldworks.IComponent2 component)
    {
        string name;
        // An unnamed component cannot be keyed, so the whole component is dropped rather than
        // indexed half-known.
        try { name = component.Name2 ?? ""; }
        catch { return null; }
        if (name.Length == 0) return null;

        var indexed = new IndexedComponent { Name = name };

        // The path is read twice; a blank path is stored as null, so the caller falls back to the
        // name as the key.
        try { indexed.Path = string.IsNullOrWhiteSpace(component.GetPathName()) ? null : component.GetPathName(); }
        catch { }

        try { indexed.Configuration = string.IsNullOrWhiteSpace(component.ReferencedConfiguration) ? null : component.ReferencedConfiguration; }
        catch { }

        try { indexed.Suppressed = component.IsSuppressed(); }
        catch { }

        // A component with children of its own is a sub-assembly.
        try { indexed.IsSubAssembly = component.GetChildren() is object[] children && children.Length > 0; }
        catch { }

        // No parent means the component sits directly in the top assembly.
        try { indexed.TopLevel = component.GetParent() is null; }
        catch { }

        try { indexed.ExcludedFromBom = component.ExcludeFromBOM; }
        catch { }

        try
        {
            // The box is expected as six values, min X, Y, Z then max X, Y, Z, in metres. A
            // shorter array leaves both extents and position null.
            if (component.GetBox(false, false) is double[] box && box.Length >= 6)
            {
                indexed.Extents = new ExtentsMm
                {
                    MinX = Mm(box[0]), MinY = Mm(box[1]), MinZ = Mm(box[2]),
                    MaxX = Mm(box[3]), MaxY = Mm(box[4]), MaxZ = Mm(box[5]),
                };
                // The position is the box centre, not the component origin. A box from 0 to 100 mm
                // in X gives X = 50.
                indexed.Position = new PointMm { X = indexed.Extents.CenterX, Y = indexed.Extents.CenterY, Z = indexed.Extents.CenterZ };
            }
        }
        catch { }

        // The file the component actually refers to names it, when there is one.
        var stem = ComponentFiles.StemOf(indexed.Path);
        // The file stem replaces the tree name only after the read is done, so duplicate keying in
        // the caller sees the final name.
        if (stem is { Length: > 0 }) indexed.Name = stem;

        return indexed;
    }

    // ---------------------------------------------------------------
    // THE WHOLE THING, IN ONE INDEX
    // ---------------------------------------------------------------

    /// <summary>
    /// Reads the model and returns its index. <paramref name="metadata"/> already holds the
    /// body box and the mass properties — the reader takes those rather than asking
    /// SolidWorks a second time — and <paramref name="wizardHoles"/> carries the Hole Wizard
    /// specs laid over the measured holes.
    /// </summary>
    public ModelGeometryIndex Read(
        SolidWorks.Interop.sldworks.IModelDoc2 doc,
        MetadataModel metadata,
        IReadOnlyList<HoleGroupInfo> wizardHoles)
    {
        // A null metadata is allowed: envelope and mass then start null, and the envelope may
        // still come from faces.
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(wizardHoles);

        var watch = System.Diagnostics.Stopwatch.StartNew();
        var index = new ModelGeometryIndex
        {
            Envelope = EnvelopeFrom(metadata),
            Mass = MassFrom(metadata),
        };

        // The assembly is resolved before topology is captured, so faces, holes and components all
        // describe the resolved shape.
        ResolveBeforeReading(doc, index);

        var topology = ReadTopology(doc, index);

        var afterTopology = watch.ElapsedMilliseconds;
        long featuresMs, holesMs;

        // A failed topology capture skips bodies, cylinders, angled faces and the model's own
        // feature walk, but holes and components are still read.
        if (topology is not null)
        {
            index.FaceCount = topology.Faces.Count;
            index.EdgeCount = topology.Edges.Count;
            index.Truncated = topology.Truncated;
            if (!string.IsNullOrEmpty(topology.TruncationNote))
                index.Diagnostics.Add(topology.TruncationNote);

            // The face-union envelope is used only when metadata gave none.
            index.Envelope ??= EnvelopeFromFaces(topology.Faces);

            ReadBodies(topology, index);
            // Features must run before components: component features take order numbers after
            // these and are capped by the same total count.
            ReadFeatures(doc, topology, index);
            ReadCylinders(topology, index);
            ReadAngledFaces(topology, index);
        }

        // The timings are differences of one stopwatch. With topology done at 120 ms and features
        // at 200 ms, features takes 80 ms.
        featuresMs = watch.ElapsedMilliseconds - afterTopology;

        ReadHoles(doc, index, wizardHoles);
        holesMs = watch.ElapsedMilliseconds - afterTopology - featuresMs;

        ReadComponents(doc, index);
        // Canonicalise runs after every list is filled and before symmetry, since the solver
        // relies on a deterministic order.
        ModelGeometryOrder.Canonicalise(index);

        // Symmetry is asked of the model's own planes and bodies, so it can only be answered
        // here — after every face, body and hole has been found and made deterministic.
        index.Symmetry = SymmetrySolver.Solve(index);

        Utils.Logger.Info(
            $"[DrawingGeometry] indexed features={index.Features.Count} holes={index.Holes.Count} " +
            $"faces={index.FaceCount} elapsedMs={watch.ElapsedMilliseconds} " +
            $"(topology={afterTopology} features={featuresMs} holes={holesMs})");

        return index;
    }

    // ---------------------------------------------------------------
    // THE ARRANGEMENT RESOLVES ITSELF BEFORE WE READ IT
    // ---------------------------------------------------------------

    /// <summary>
    /// Brings the assembly to its solved shape before any of its geometry is read from it.
    /// </summary>
    /// <remarks>
    /// An assembly opens at its last saved shape, so an edit since the save would leave the
    /// geometry describing the old assembly. Whatever the settle reports is kept as
    /// diagnostics, and the model is read anyway.
    /// </remarks>
    private static void ResolveBeforeReading(
        SolidWorks.Interop.sldworks.IModelDoc2 doc,
        ModelGeometryIndex index)
    {
        var flow = new List<string>();
        DrawingSheetSetup.ResolveAssemblyComponents(doc, flow);
        index.Diagnostics.AddRange(flow);
    }

    /// <summary>The model's faces and edges, or null when they could not be captured.</summary>
    private static BodyTopologySnapshot? ReadTopology(
        SolidWorks.Interop.sldworks.IModelDoc2 doc,
        ModelGeometryIndex index)
    {
        try
        {
            return BodyTopologyHelper.CaptureFaces(doc);
        }
        catch (Exception ex)
        {
            index.Diagnostics.Add("topology unavailable — " + ex.GetType().Name + ": " + ex.Message);
            Utils.Logger.Warn("[DrawingGeometry] topology capture failed: " + ex.GetType().Name + ": " + ex.Message);
            return null;
        }
    }

    // ---------------------------------------------------------------
    // WHAT THE METADATA ALREADY MEASURED
    // ---------------------------------------------------------------

    /// <summary>
    /// The model's envelope from <paramref name="metadata"/>'s body box, metres rounded to
    /// millimetres. The metadata is read in metres; the index never is.
    /// </summary>
    private static ExtentsMm? EnvelopeFrom(MetadataModel? metadata)
    {
        var box = metadata?.BoundingBox;
        if (box is null) return null;
        // All six keys must be present. A box that is missing any of them gives no envelope at all
        // rather than a partial one.
        if (!box.TryGetValue("xMin", out var xMin) || !box.TryGetValue("xMax", out var xMax)) return null;
        if (!box.TryGetValue("yMin", out var yMin) || !box.TryGetValue("yMax", out var yMax)) return null;
        if (!box.TryGetValue("zMin", out var zMin) || !box.TryGetValue("zMax", out var zMax)) return null;

        return new ExtentsMm
        {
            MinX = Mm(xMin), MinY = Mm(yMin), MinZ = Mm(zMin),
            MaxX = Mm(xMax), MaxY = Mm(yMax), MaxZ = Mm(zMax),
        };
    }

    /// <summary>
    /// The model's mass properties from <paramref name="metadata"/>, or null when none was
    /// measured. The principal axes of inertia are a rotation, not a length, so they pass
    /// through unrounded.
    /// </summary>
    private static MassFacts? MassFrom(MetadataModel? metadata)
    {
        if (metadata is null) return null;
        // Surface area alone does not count as measured: with only it present, the mass facts are
        // null.
        if (metadata.Mass is null && metadata.Volume is null &&
            metadata.CenterOfMass is null && metadata.PrincipalAxesOfInertia is null)
            return null;

        return new MassFacts
        {
            MassKg = metadata.Mass,
            VolumeMm3 = metadata.Volume is { } cubicMetres
                ? Math.Round(UnitConvert.CubicMetersToMm3(cubicMetres), 3) : null,
            SurfaceAreaMm2 = metadata.SurfaceArea is { } squareMetres
                ? Math.Round(UnitConvert.SquareMetersToMm2(squareMetres), 3) : null,
            CenterOfMass = metadata.CenterOfMass is { Length: >= 3 } centre
                ? new PointMm { X = Mm(centre[0]), Y = Mm(centre[1]), Z = Mm(centre[2]) } : null,
            PrincipalAxes = PrincipalInertia.Axes(
                metadata.PrincipalMomentsOfInertia,
                metadata.PrincipalAxesOfInertia),
        };
    }

    /// <summary>Union of the traced faces' boxes, when the body box was unavailable.</summary>
    private static ExtentsMm? EnvelopeFromFaces(IReadOnlyList<FaceTopologyInfo> faces)
    {
        ExtentsMm? envelope = null;
        foreach (var face in faces)
        {
            // Faces whose box cannot be read are skipped; with none readable the envelope stays
            // null.
            var box = ExtentsMm.FromBoxArray(face.BoxMm);
            if (box is null) continue;
            envelope = envelope is null ? box : ExtentsMm.Union(envelope, box);
        }

        return envelope;
    }

    // ---------------------------------------------------------------
    // BODIES
    // ---------------------------------------------------------------

    /// <summary>
    /// One entry per body: its name and its own box, so a component that is really three
    /// plates reports three bodies and not an envelope.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A body's box is the union of the boxes of its own faces.
    /// </para>
    /// <para>
    /// Sheet bodies are listed as well as solid ones: a model whose single body is a sheet is
    /// flat, and the flag plus the name tell that apart.
    /// </para>
    /// </remarks>
    private static void ReadBodies(BodyTopologySnapshot topology, ModelGeometryIndex index)
    {
        // Bodies are listed in body-index order, so the fallback names Body1, Body2 follow that
        // order.
        var byBody = topology.Faces.GroupBy(f => f.BodyIndex).OrderBy(g => g.Key);
        foreach (var body in byBody)
        {
            ExtentsMm? box = null;
            foreach (var face in body)
            {
                var faceBox = ExtentsMm.FromBoxArray(face.BoxMm);
                if (faceBox is null) continue;
                box = box is null ? faceBox : ExtentsMm.Union(box, faceBox);
            }

            index.Bodies.Add(new IndexedBody
            {
                Name = body.Select(f => f.BodyName).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n))
                       ?? $"Body{body.Key + 1}",
                IsSheet = body.All(f => f.IsSheetBody),
                Extents = box,
                FaceCount = body.Count(),
            });
        }
    }

    // ---------------------------------------------------------------
    // CYLINDERS — THE FEATURE'S OWN AXIS, NOT THE NOMINAL AXIS
    // ---------------------------------------------------------------

    private static void ReadCylinders(BodyTopologySnapshot topology, ModelGeometryIndex index)
    {
        // Only radii from half a millimetre up to a quarter of a metre are indexed.
        var cylinders = topology.Faces.Where(face => string.Equals(face.Type, "cylinder", StringComparison.OrdinalIgnoreCase) &&
                   face.RadiusMm is >= MinimumBoreRadiusMm and <= MaximumBoreRadiusMm).ToList();

        // Every cylinder's wall summary is built first, because judging one cylinder compares it
        // against all of them.
        var openingWalls = cylinders.Select(OpeningWalls.Of).ToList();
        var options = new HoleClassifierOptions();

        for (var i = 0; i < cylinders.Count; i++)
        {
            var face = cylinders[i];
            index.Cylinders.Add(new IndexedCylinder
            {
                RadiusMm = Math.Round(face.RadiusMm!.Value, RoundedLengthDecimals),
                IsBore = face.IsBore,
                Axis = DirectionXyz.FromArray(face.AxisNormal),
                Center = PointMm.FromArray(face.CenterMm ?? face.AxisOriginMm ?? face.BoxCenterMm),
                Extents = ExtentsMm.FromBoxArray(face.BoxMm),
                OwningFeature = face.OwningFeatureName,

                // Whether this surface is the wall of an opening, judged from the surface itself
                // among all the indexed cylinders.
                WallGoesRound = OpeningWalls.SurroundAnOpening(openingWalls[i], openingWalls, options),
            });
        }
    }

    // ---------------------------------------------------------------
    // ANGLED PLANES — WEDGES AND CHAMFERS
    // ---------------------------------------------------------------

    /// <summary>
    /// Planar faces that are not axis-aligned. Faces smaller than
    /// <see cref="MinimumAngledFaceAreaMm2"/> are left out.
    /// </summary>
    private static void ReadAngledFaces(BodyTopologySnapshot topology, ModelGeometryIndex index)
    {
        foreach (var face in topology.Faces)
        {
            if (!string.Equals(face.Type, "plane", StringComparison.OrdinalIgnoreCase)) continue;
            // A plane with unknown area is skipped, like a small one.
            if (face.AreaMm2 is not { } area || area < MinimumAngledFaceAreaMm2) continue;

            var normal = DirectionXyz.FromArray(face.Normal);
            // An unreadable normal is skipped too, as are axis-aligned faces, so only sloped
            // planes remain.
            if (normal is null || normal.IsAxisAligned) continue;

            index.AngledFaces.Add(new IndexedPlane
            {
                Normal = normal,
                Center = PointMm.FromArray(face.BoxCenterMm),
                AreaMm2 = Math.Round(area, 3),
                Extents = ExtentsMm.FromBoxArray(face.BoxMm),
                OwningFeature = face.OwningFeatureName,
            });
        }
    }

    // ---------------------------------------------------------------
    // ROUNDING
    // ---------------------------------------------------------------

    /// <summary>Metres to rounded millimetres — the whole index's one unit and one precision.</summary>
    private static double Mm(double metres)
        => Math.Round(UnitConvert.MetersToMm(metres), RoundedLengthDecimals);
}
