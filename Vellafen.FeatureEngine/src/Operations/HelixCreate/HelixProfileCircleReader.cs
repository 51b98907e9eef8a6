using System;
using SolidWorks.Interop.sldworks;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.HelixCreate;

/// <summary>
/// The single circle a SolidWorks helix is built from: its radius and how many
/// construction segments the sketch held beside it.
///
/// SolidWorks's Helix dialog enables OK only when the selected sketch holds exactly ONE
/// circle and nothing else — no second circle, no line, no stray arc.
///
/// This mirrors that by reading the sketch FEATURE's segments.
/// </summary>
public readonly record struct HelixProfileCircle(double RadiusMeters, int ConstructionSegmentCount);

/// <summary>
/// Only the first matching sketch feature by name is read, and its segments are classified before
/// any measurement.
/// </summary>
public static class HelixProfileCircleReader
{
    /// <summary>
    /// Reads the sketch and returns its circle, or a rejection naming exactly what is wrong
    /// with it.
    ///
    /// Construction geometry is tolerated and COUNTED: rejecting it would punish a user
    /// who annotates the sketch with construction circles.
    /// </summary>
    public static bool TryRead(IModelDoc2 doc, string sketchName, out HelixProfileCircle circle, out string rejection)
    {
        circle = default;
        // Every out value is set before the first return, so callers never see an unassigned
        // value.
        rejection = string.Empty;

        if (!TryOpenSketch(doc, sketchName, out var sketch))
        {
            rejection = $"Sketch '{sketchName}' could not be read.";
            return false;
        }

        object[]? segments;
        try
        {
            // A result that is not an object array becomes null and is treated as an empty sketch
            // below.
            segments = sketch.GetSketchSegments() as object[];
        }
        catch (Exception ex)
        {
            rejection = $"Sketch '{sketchName}' segments could not be read ({ex.Message}).";
            return false;
        }

        if (segments is null || segments.Length == 0)
        {
            rejection = $"Sketch '{sketchName}' is empty.";
            return false;
        }

        int constructionSegments = 0;
        int nonCircleSegments = 0;
        int constructionCircles = 0;
        ISketchArc? circleArc = null;
        int circleCount = 0;

        // Construction is checked before circle status, so a construction circle never counts as
        // the profile.
        foreach (object o in segments)
        {
            var construction = IsConstruction(o);
            // A segment whose circle query throws counts as a non-circle and ends up rejected.
            var isCircle = o is ISketchArc a && SafeIsCircle(a);

            if (construction)
            {
                constructionSegments++;
                if (isCircle)
                {
                    constructionCircles++;
                }

                continue;
            }

            if (!isCircle)
            {
                nonCircleSegments++;
                continue;
            }

            circleCount++;
            // Only the first circle is kept, which is enough because more than one is rejected
            // below.
            circleArc ??= (ISketchArc)o;
        }

        // Construction segments do not affect acceptance; they are only counted into the result.
        if (circleCount == 1 && nonCircleSegments == 0)
        {
            // circleArc is non-null here because circleCount is 1.
            return TryMeasure(circleArc!, sketchName, constructionSegments, out circle, out rejection);
        }

        rejection = Describe(sketchName, circleCount, nonCircleSegments, constructionCircles);
        return false;
    }

    /// <summary>
    /// Names the specific refusal rather than answering with a bare "can't select
    /// the sketch" — the failure has four distinct causes and they do not share a fix.
    /// </summary>
    private static string Describe(string sketchName, int circles, int nonCircles, int constructionCircles)
    {
        // The all-construction case is checked before the plain no-circle case so that it gets its
        // more specific message.
        if (circles == 0 && constructionCircles > 0)
        {
            return $"Sketch '{sketchName}' has {constructionCircles} circle(s) but all of them are CONSTRUCTION geometry. " +
                   $"SolidWorks builds a helix only from a normal (non-construction) circle.";
        }

        if (circles == 0)
        {
            return $"Sketch '{sketchName}' contains no circle ({nonCircles} non-circle segment(s)).";
        }

        if (circles > 1)
        {
            return $"Sketch '{sketchName}' contains {circles} circles. A helix is defined by exactly ONE circle.";
        }

        // Reaching this point means exactly one circle together with at least one non-circle
        // segment.
        return $"Sketch '{sketchName}' contains a circle plus {nonCircles} other segment(s). " +
               $"A helix sketch must hold exactly one circle and nothing else.";
    }

    private static bool TryMeasure(ISketchArc arc, string sketchName, int constructionSegments,
        out HelixProfileCircle circle, out string rejection)
    {
        circle = default;
        rejection = string.Empty;

        try
        {
            double radius = arc.GetRadius();
            // A NaN radius fails every comparison, so it needs its own check.
            if (radius <= 0.0 || double.IsNaN(radius) || double.IsInfinity(radius))
            {
                rejection = $"The circle in sketch '{sketchName}' has an unusable radius ({radius}).";
                return false;
            }

            circle = new HelixProfileCircle(radius, constructionSegments);
            return true;
        }
        catch (Exception ex)
        {
            rejection = $"The circle in sketch '{sketchName}' could not be measured ({ex.Message}).";
            return false;
        }
    }

    private static bool IsConstruction(object segment)
    {
        try
        {
            // A query failure counts as non-construction, so the segment is still classified by
            // shape.
            return segment is ISketchSegment s && s.ConstructionGeometry;
        }
        catch
        {
            return false;
        }
    }

    private static bool SafeIsCircle(ISketchArc arc)
    {
        try
        {
            return arc.IsCircle() != 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Walks the tree for the named sketch feature, matching names case-insensitively
    /// once any status prefix is stripped.
    /// </summary>
    private static bool TryOpenSketch(IModelDoc2 doc, string sketchName, out ISketch sketch)
    {
        sketch = null!;
        var want = SketchTreeHelper.StripSwStatusPrefix(sketchName);

        try
        {
            // Tree traversal errors end the search as not found instead of propagating.
            for (IFeature? f = (IFeature?)doc.FirstFeature(); f != null; f = (IFeature?)f.GetNextFeature())
            {
                // A name match on a feature that is not a sketch keeps the search going to later
                // features.
                if (!string.Equals(SketchTreeHelper.StripSwStatusPrefix(f.Name ?? ""), want,
                        StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (f.GetSpecificFeature2() is ISketch found)
                {
                    sketch = found;
                    return true;
                }
            }
        }
        catch
        {
            // fall through to not found
        }

        return false;
    }
}
