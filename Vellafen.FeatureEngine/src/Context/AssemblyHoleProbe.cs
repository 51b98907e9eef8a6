using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Vellafen.FeatureEngine.Base;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Walks an ASSEMBLY's component tree, applies each component's transform, enumerates every
/// cylindrical face in the world frame, and feeds the result into <see cref="HoleClassifier"/>.
///
/// This probe does not edit the model. It reads faces and transforms, classifies, and returns.
/// Faces are enumerated through <c>IPartDoc.GetBodies2</c> against the part document each
/// component references, then face and body data are mapped into the assembly frame with the
/// component's transform.
/// </summary>
public static class AssemblyHoleProbe
{
    /// <param name="FacesSkipped">Faces seen but not examined because a body exceeded
    /// <see cref="MaxFacesPerBody"/>. Non-zero means the hole list is knowingly incomplete.</param>
    /// <param name="UnscannedComponents">Components that existed in the tree but could not be
    /// scanned, so their bodies are absent from the result.</param>
    /// <param name="BodiesUnreadable">Solid bodies that could not be read as a body at all, so a
    /// hole made out of one cannot appear in <see cref="Holes"/>.</param>
    public sealed record Result(
        IReadOnlyList<HoleFinding> Holes,
        int ComponentsScanned,
        int CylindricalFacesScanned,
        string Note,
        int FacesSkipped = 0,
        IReadOnlyList<string>? UnscannedComponents = null,
        int BodiesUnreadable = 0)
    {
        /// <summary>
        /// True only when nothing was missed — no capped bodies, every component loaded,
        /// and every body readable. A false here means the accompanying list and counts
        /// describe what the probe saw, not everything that is there, and the caller must
        /// not treat "no holes found" as evidence of "no holes".
        /// </summary>
        public bool Complete => FacesSkipped == 0
            && (UnscannedComponents?.Count ?? 0) == 0
            && BodiesUnreadable == 0;
    }

    /// <summary>
    /// Per-body cap on the number of faces examined, so a deep or complex body cannot exhaust
    /// the scan.
    /// </summary>
    private const int MaxFacesPerBody = 20000;

    /// <summary>Floor for the radius tolerance used when matching rim circles to a cylinder.</summary>
    private const double RimRadiusFloorMeters = 0.0001;

    /// <summary>
    /// Probe an assembly's geometry. <paramref name="nearestStandardMm"/> is the caller's table lookup
    /// passed on to the classifier.
    ///
    /// <paramref name="assemblyDoc"/> is the model BEING EXAMINED, taken from the caller rather than
    /// from whichever document happens to be active.
    /// </summary>
    public static Result Probe(IModelDoc2 assemblyDoc, Func<double, double> nearestStandardMm, HoleClassifierOptions? options = null)
    {
        var asmDoc = assemblyDoc as IAssemblyDoc;
        if (asmDoc is null)
            return new Result(Array.Empty<HoleFinding>(), 0, 0, "Active document is not an assembly.",
                              0, new[] { "(the active document is not an assembly)", }, 0);

        var opts = options ?? new HoleClassifierOptions();
        var cylinders = new List<CylinderFace>();
        int compCount = 0, faceCount = 0, facesSkipped = 0;
        var unscanned = new List<string>();
        int bodiesUnreadable = 0;

        object[]? comps = null;
        // A throwing call is treated like an empty reply. The early result then lists an unscanned
        // entry, so Complete is false.
        try { comps = asmDoc.GetComponents( false ) as object[]; } catch { }
        if ( comps is null )
            return new Result( Array.Empty<HoleFinding>(), 0, 0, "Assembly exposed no components.",
                               0, new[] { "(the component list could not be read)", } );

        foreach ( var o in comps )
        {
            if ( o is not IComponent2 comp ) continue;
            // If the suppression state cannot be read, the component is scanned as though it were
            // not suppressed.
            try { if ( comp.IsSuppressed() ) continue; } catch { }

            var doc = AssemblyComponentResolver.ResolveDocument( comp );

            if ( doc is not IPartDoc part )
            {
                // No document at all means the component existed in the tree but could not be
                // loaded, so its bodies are absent from this scan. A loaded document that is
                // simply not a part is not an omission.
                if ( doc is null ) unscanned.Add( SafeName( comp ) );
                continue;
            }

            // Without a transform, faces cannot be placed in the assembly frame. The component is
            // reported as unscanned rather than scanned in the wrong frame.
            var xf = ComponentTransform.TryGetTransformArray( comp );
            var compName = SafeName( comp );
            if ( xf is null )
            {
                unscanned.Add( compName );
                continue;
            }
            // A component is counted as scanned only once its transform is known.
            compCount++;

            // 0 = swSolidBody.
            object[]? bodies = null;
            try { bodies = part.GetBodies2( (int)swBodyType_e.swSolidBody, false ) as object[]; } catch { }
            if ( bodies is null )
            {
                unscanned.Add( compName + " (body list unreadable)" );
                continue;
            }

            foreach ( var bo in bodies )
            {
                // Entries that are not bodies count as unreadable, so Complete turns false.
                if ( bo is not IBody2 body ) { bodiesUnreadable++; continue; }

                // A null here means concavity can only come from the persisted value, never from
                // the estimate.
                var bodyHalfExtentsMm = TryGetBodyHalfExtentsMm( body );

                object[]? faces = null;
                try { faces = body.GetFaces() as object[]; } catch { }
                if ( faces is null ) { bodiesUnreadable++; continue; }

                // The overflow is counted here because ScanFaces silently takes only the first
                // MaxFacesPerBody faces. For 25000 faces this adds 5000.
                if ( faces.Length > MaxFacesPerBody ) facesSkipped += faces.Length - MaxFacesPerBody;

                faceCount += ScanFaces( faces, cylinders, ( face, faceObj ) =>
                    TryBuildCylinder( assemblyDoc, comp, compName, face, faceObj, xf,
                                      bodyHalfExtentsMm, opts ) );
            }
        }

        // Classification runs even when no cylinders were collected.
        var defects = HoleClassifier.Classify( cylinders, nearestStandardMm, opts );

        var note = faceCount == 0
            ? "No cylindrical faces found — the assembly may have no drilled holes, or its components are lightweight/suppressed."
            : $"Scanned {compCount} component(s), {faceCount} cylindrical face(s).";

        return new Result( defects, compCount, faceCount, note + IncompleteNote( facesSkipped, unscanned, bodiesUnreadable ),
                           facesSkipped, unscanned, bodiesUnreadable );
    }

    /// <summary>
    /// Probe a PART: the same face walk as <see cref="Probe"/>, but over a part document's own
    /// bodies with no component transform.
    /// </summary>
    public static Result ProbePart( IModelDoc2 partModel, Func<double, double> nearestStandardMm,
                                    HoleClassifierOptions? options = null )
    {
        if ( partModel is not IPartDoc part )
            return new Result( Array.Empty<HoleFinding>(), 0, 0, "Active document is not a part.", 0, null, 1 );

        var opts = options ?? new HoleClassifierOptions();
        var cylinders = new List<CylinderFace>();
        int faceCount = 0, facesSkipped = 0, bodiesUnreadable = 0;

        object[]? bodies = null;
        try { bodies = part.GetBodies2( (int)swBodyType_e.swSolidBody, false ) as object[]; } catch { }
        if ( bodies is null )
            return new Result( Array.Empty<HoleFinding>(), 1, 0, "Part exposed no solid bodies.", 0, null, 1 );

        foreach ( var bo in bodies )
        {
            if ( bo is not IBody2 body ) { bodiesUnreadable++; continue; }

            var bodyHalfExtentsMm = TryGetBodyHalfExtentsMm( body );

            object[]? faces = null;
            try { faces = body.GetFaces() as object[]; } catch { }
            if ( faces is null ) { bodiesUnreadable++; continue; }

            if ( faces.Length > MaxFacesPerBody ) facesSkipped += faces.Length - MaxFacesPerBody;

            // No component to transform by: a single-part document is its own frame.
            faceCount += ScanFaces( faces, cylinders, ( face, faceObj ) =>
                TryBuildCylinder( partModel, null, "", face, faceObj, null,
                                  bodyHalfExtentsMm, opts ) );
        }

        var defects = HoleClassifier.Classify( cylinders, nearestStandardMm, opts );
        // A finding with no owning feature name is counted here and explained in the note.
        var orphans = defects.Count( h => h.OwningFeatureName is null );

        var note = faceCount == 0
            ? "No cylindrical faces found — this part may have no drilled holes."
            : $"Scanned {faceCount} cylindrical face(s)."
              + (orphans > 0
                  ? $" {orphans} bore(s) have no owning feature name: the geometry is there but the body is "
                    + "imported or history-less, so no feature created it and none can be edited by name."
                  : "");

        // The unscanned list is passed as null, which Complete treats as zero.
        return new Result( defects, 1, faceCount, note + IncompleteNote( facesSkipped, Array.Empty<string>(), bodiesUnreadable ),
                           facesSkipped, null, bodiesUnreadable );
    }

    /// <summary>
    /// The face loop shared by <see cref="Probe"/> and <see cref="ProbePart"/>, so both see the
    /// same set of faces and both report progress for every face walked.
    /// </summary>
    private static int ScanFaces( object[] faces, List<CylinderFace> cylinders,
                                  Func<IFace2, object, CylinderFace?> cylinderOf )
    {
        int count = 0;
        // This is where the per-body cap is enforced; faces beyond it are never examined.
        foreach ( var fo in faces.Take( MaxFacesPerBody ) )
        {
            if ( fo is IFace2 face )
            {
                var cyl = cylinderOf( face, fo );
                if ( cyl is not null ) { cylinders.Add( cyl ); count++; }
            }
            // Progress is reported for every face walked, including non-cylinders and faces that
            // fail.
            SolidWorksThreadProgress.Report();
        }
        return count;
    }

    /// <summary>
    /// Text appended to the note when the scan skipped faces, components or bodies, so an
    /// incomplete negative is not presented as a clean negative.
    /// </summary>
    private static string IncompleteNote( int facesSkipped, IReadOnlyList<string> unscanned, int bodiesUnreadable )
    {
        var note = "";
        if ( bodiesUnreadable > 0 )
        {
            note += $" INCOMPLETE: {bodiesUnreadable} body/bodies could not be read at all, so any hole in "
                  + "them is missing from this list. Absence here is not evidence of absence.";
        }
        if ( facesSkipped > 0 )
        {
            note += $" INCOMPLETE: {facesSkipped} face(s) were not examined because a body exceeded the "
                  + $"{MaxFacesPerBody}-face scan cap, so holes may be missing from this list.";
        }
        if ( unscanned.Count > 0 )
        {
            note += $" INCOMPLETE: {unscanned.Count} component(s) could not be loaded and were not scanned "
                  + $"({string.Join( ", ", unscanned.Take( 8 ) )}{( unscanned.Count > 8 ? ", …" : "" )}).";
        }
        return note;
    }

    private static CylinderFace? TryBuildCylinder( IModelDoc2 assemblyDoc, IComponent2? comp, string compName,
                                                    IFace2 face, object faceObj, double[]? xf,
                                                    double[]? bodyHalfExtentsMm, HoleClassifierOptions opts )
    {
        try
        {
            if ( face.GetSurface() is not ISurface surface ) return null;

            if ( !surface.IsCylinder() ) return null;
            if ( !AssemblyMateFaceWalker.TryCylinderGeometry( surface,
                out var axisDir, out var location, out var radiusM ) )
                return null;

            var diameterMm = UnitConvert.MetersToMm( radiusM * 2.0 );

            // Map into the ASSEMBLY frame. Direction and point transform differently (the
            // direction takes only the rotation).
            var axisAsm = ComponentTransform.TransformDirection( xf, axisDir ).Normalized();
            var originAsm = ComponentTransform.TransformPoint( xf, location );

            // The face box gives the centroid and the fallback axial length.
            var box = SafeArr( () => face.GetBox() as double[] );
            // GetBox is read as min corner at 0..2 and max corner at 3..5, so the centroid is
            // their midpoint; with no usable box the centroid falls back to the axis location
            // point.
            var centroid = box is { Length: >= 6 }
                ? new Vec3( ( box[0] + box[3] ) / 2.0, ( box[1] + box[4] ) / 2.0, ( box[2] + box[5] ) / 2.0 )
                : location;

            var centroidAsm = ComponentTransform.TransformPoint( xf, centroid );

            // Rim circles on this face whose radius matches the cylinder.
            var rimEdges = CollectBoreRimEdges( face, radiusM );
            // Only 0, 1 or 2 is reported, even when more rims match.
            var twoRimCircles = Math.Min( rimEdges.Count, 2 );
            // Axial length from the rim circles, falling back to the face box.
            var stackMm = AxialLengthFromRims( rimEdges, axisDir );
            // The value is 0 when neither the rims nor the box give a length.
            var estimatedMm = stackMm ?? EstimateAxialLength( box, axisDir );
            var farEndCapped = DetectFarEndCapped( rimEdges, radiusM );
            // Persisted concavity first; the geometric estimate only when it is absent.
            bool? isBore = CylinderConcavity.TryReadIsBore( face );
            // A persisted true or false always wins; the estimate only fills a null.
            if ( isBore is null && bodyHalfExtentsMm is not null )
                isBore = HoleClassifier.EstimateConcavity( bodyHalfExtentsMm, axisDir, diameterMm, opts );

            // Inside an assembly the id must be read through the component; a lone part reads it
            // from its own document.
            var pid = comp is not null
                ? ComponentTransform.TryGetAssemblyPid( assemblyDoc, comp, faceObj )
                : EntityPidReader.TryGetEntityPid( assemblyDoc, faceObj );

            string? seedName = null;
            string? seedType = null;
            try
            {
                object? fo = face.GetFeature();
                if ( fo is IFeature feat )
                {
                    try { seedType = feat.GetTypeName2(); } catch { }
                    // The feature is resolved against the component's own document when there is one.
                    IModelDoc2? seedDoc = null;
                    try { seedDoc = comp?.GetModelDoc2() as IModelDoc2; } catch { }
                    // With no component, or no readable component document, the feature is
                    // resolved against the document passed in.
                    seedDoc ??= assemblyDoc;
                    seedName = HoleSeedResolver.PreferSeedName( seedDoc, feat, radiusM ) ?? feat.Name;
                }
            }
            catch { seedName = null; seedType = null; }

            // Origin is rounded to 4 places, axis components to 6, and length and centroid to 3,
            // so nearby faces compare equal in the classifier.
            return new CylinderFace( compName, Math.Round( diameterMm, 4 ),
                                     new AxisLine( Math.Round( originAsm.X, 4 ), Math.Round( originAsm.Y, 4 ),
                                                   Math.Round( originAsm.Z, 4 ),
                                                   Math.Round( axisAsm.X, 6 ), Math.Round( axisAsm.Y, 6 ),
                                                   Math.Round( axisAsm.Z, 6 ) ),
                                     Math.Round( estimatedMm, 3 ), twoRimCircles, isBore,
                                     new[] { Math.Round( centroidAsm.X, 3 ), Math.Round( centroidAsm.Y, 3 ), Math.Round( centroidAsm.Z, 3 ) },
                                     pid,
                                     farEndCapped,
                                     OwningFeatureName: string.IsNullOrWhiteSpace( seedName ) ? null : seedName,
                                     OwningFeatureType: string.IsNullOrWhiteSpace( seedType ) ? null : seedType,
                                     WallSweepRadians: OpeningWalls.SweepOf(
                                         SurfaceClassificationReader.TryReadUvBounds( face ) ) );
        }
        catch { return null; }
    }

    /// <summary>
    /// The bore's rim EDGES on <paramref name="face"/>: the circle-curve edges whose
    /// radius MATCHES the cylinder.
    /// </summary>
    private static List<IEdge> CollectBoreRimEdges( IFace2 face, double cylRadiusM )
    {
        var rims = new List<IEdge>( 2 );
        try
        {
            if ( face.GetEdges() is not object[] edges ) return rims;
            // The radius tolerance scales with the face's radius.
            var radiusTol = GeometryEpsilon.Relative( cylRadiusM, RimRadiusFloorMeters );
            foreach ( var eo in edges )
            {
                if ( eo is not IEdge eg ) continue;
                if ( !TopologyCurveReader.TryGetCircleMeters( eg, out _, out var r ) ) continue;
                // Circles of another radius on this face, such as a counterbore step, are not
                // rims.
                if ( Math.Abs( r - cylRadiusM ) <= radiusTol ) rims.Add( eg );
            }
        }
        catch { }
        return rims;
    }

    /// <summary>
    /// True if a planar face adjacent to one of the rim edges is not larger than the bore's
    /// disk area (a capped end); false when at least two such end faces were read and all are
    /// open; null when the neighbourhood cannot be read.
    /// </summary>
    private static bool? DetectFarEndCapped( IReadOnlyList<IEdge> rimEdges, double cylRadiusM )
    {
        try
        {
            // No rims means the neighbourhood is unknown, not open.
            if ( rimEdges.Count == 0 ) return null;
            var diskArea = Math.PI * cylRadiusM * cylRadiusM;

            int neighbors = 0, open = 0;
            foreach ( var edge in rimEdges )
            {
                object[]? adj = null;
                try { adj = edge.GetTwoAdjacentFaces2() as object[]; } catch { }
                if ( adj is null ) continue;
                foreach ( var fo in adj )
                {
                    if ( fo is not IFace2 f ) continue;
                    var open1 = EndFaceIsOpen( f, diskArea );
                    if ( open1 is null ) continue;
                    neighbors++;
                    // A single capped neighbour decides the answer at once, whatever order the
                    // rims and faces come in.
                    if ( !open1.Value ) return true;
                    open++;
                }
            }
            // One open end alone does not prove the bore runs through, so at least two open end
            // faces are required before returning false.
            return neighbors >= 2 && open >= 2 ? false : null;
        }
        catch { return null; }
    }

    private static bool? EndFaceIsOpen( IFace2 face, double boreAreaM2 )
    {
        try
        {
            if ( face.GetSurface() is not ISurface s ) return null;
            // The bore's own wall and any other cylinder at the rim are not end faces, so they
            // return null and are not counted as neighbours.
            try { if ( s.IsCylinder() ) return null; } catch { return null; }
            bool planar;
            try { planar = s.IsPlane(); } catch { return null; }
            if ( !planar ) return null;
            double area;
            try { area = face.GetArea(); } catch { return null; }
            if ( area <= 0 || boreAreaM2 <= 0 ) return null;
            // The end counts as open only when its plane is more than 1.3 times the bore's disk
            // area. For a 5 mm radius the disk is about 78.5 mm² and the threshold about 102 mm²,
            // so a 100 mm² plane is a cap.
            return area > boreAreaM2 * 1.3;
        }
        catch { return null; }
    }

    /// <summary>
    /// The bore's axial length from its rim circles: project each rim circle's center onto the
    /// bore axis and span the two extremes, in millimeters. Returns null when fewer than two rims
    /// resolve a center, or the span is degenerate.
    /// </summary>
    internal static double? AxialLengthFromRims( IReadOnlyList<IEdge> rimEdges, Vec3 axisPart )
    {
        if ( rimEdges.Count < 2 ) return null;
        var ax = axisPart.Normalized();
        double minP = double.PositiveInfinity, maxP = double.NegativeInfinity;
        int resolved = 0;
        foreach ( var edge in rimEdges )
        {
            if ( !TopologyCurveReader.TryGetCircleMeters( edge, out var rim, out _ ) || rim.Length < 3 ) continue;
            resolved++;
            // This is the rim centre's position along the axis. Rims centred at z = 0 and z =
            // 0.012 m on axis (0,0,1) give a span of 12 mm.
            var proj = rim[0] * ax.X + rim[1] * ax.Y + rim[2] * ax.Z;
            if ( proj < minP ) minP = proj;
            if ( proj > maxP ) maxP = proj;
        }
        if ( resolved < 2 ) return null;
        var spanM = maxP - minP;
        // The negated comparison also rejects NaN, not only zero or near-zero spans.
        if ( !( spanM > 1e-9 ) ) return null;
        return UnitConvert.MetersToMm( spanM );
    }

    /// <summary>
    /// Fallback axial-length estimate: the extent of the box along <paramref name="axisPart"/>,
    /// in millimeters, or 0 when there is no box.
    /// </summary>
    internal static double EstimateAxialLength( double[]? boxPart, Vec3 axisPart )
    {
        if ( boxPart is not { Length: >= 6 } ) return 0;
        var ax = axisPart.Normalized();
        var hxM = Math.Abs( boxPart[3] - boxPart[0] );
        var hyM = Math.Abs( boxPart[4] - boxPart[1] );
        var hzM = Math.Abs( boxPart[5] - boxPart[2] );
        // The box extent is projected onto the axis. A 10×20×30 mm box on axis (0,0,1) gives 30
        // mm; a tilted axis sums several extents, so the value is an upper bound.
        return UnitConvert.MetersToMm( Math.Abs( hxM * ax.X ) + Math.Abs( hyM * ax.Y ) + Math.Abs( hzM * ax.Z ) );
    }

    /// <summary>
    /// Half-extents of a solid body's axis-aligned bounding box in millimeters, or null when the
    /// box cannot be read.
    /// </summary>
    private static double[]? TryGetBodyHalfExtentsMm( IBody2 body )
    {
        try
        {
            if ( body.GetBodyBox() is double[] box && box.Length >= 6 )
            {
                var hxMm = UnitConvert.MetersToMm( Math.Abs( box[3] - box[0] ) / 2.0 );
                var hyMm = UnitConvert.MetersToMm( Math.Abs( box[4] - box[1] ) / 2.0 );
                var hzMm = UnitConvert.MetersToMm( Math.Abs( box[5] - box[2] ) / 2.0 );
                return new[] { hxMm, hyMm, hzMm };
            }
        }
        catch { }
        return null;
    }

    private static string SafeName( IComponent2 comp )
    {
        // "?" stands in for a name that is null or cannot be read.
        try { return comp.Name2 ?? "?"; } catch { return "?"; }
    }

    private static double[]? SafeArr( Func<double[]?> f )
    {
        try { return f(); } catch { return null; }
    }
}
