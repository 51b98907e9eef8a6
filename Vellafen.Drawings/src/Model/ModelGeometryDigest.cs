namespace Vellafen.Drawings.Model;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Vellafen.Drawings.Contracts;

/// <summary>
/// Renders a <see cref="ModelGeometryIndex"/> as the plain text the drawing model actually sees,
/// for the views whose request parameters carry no room for the whole result.
/// </summary>
/// <remarks>
/// <para>
/// The structured payload is the source of truth and a client should read it — it keeps every item,
/// rounds nothing, and never has to agree with a wording this class happens to use. This is the
/// fallback and the direct answer to "what does this part contain": a model that is reading the part
/// name and scraping a resting height from the ASCII render has a silhouette and nothing else.
/// </para>
/// <para>
/// Grouping by size, not by name. <see cref="IndexedHole.Name"/> is a SolidWorks internal token that
/// a feature edit renames, so grouping on it turned one run of six holes into "three holes".
/// Dimensions are a feature property and survive the rename.
/// </para>
/// <para>
/// Flat rather than fenced: the caller splices it into a prompt, and a blank line is the only
/// separator that reads the same after the payload has been read, truncated and re-sent.
/// </para>
/// </remarks>
public static class ModelGeometryDigest
{
    /// <summary>At most this many features are listed; the rest are counted and said to exist.</summary>
    public const int MaxListedFeatures = 60;

    /// <summary>
    /// At most this many hole positions are listed per pattern, so an unbounded list cannot crowd
    /// the rest of the digest out; the remaining positions are counted.
    /// </summary>
    public const int MaxListedHolePositions = 24;

    public const int MaxListedCylinders = 20;
    public const int MaxListedComponents = 40;

    /// <summary>
    /// Description text is asserted text. Cut short so one component's note cannot be large enough
    /// to crowd the features and holes the same digest exists to state.
    /// </summary>
    public const int MaxDescriptionChars = 60;

    /// <summary>
    /// "0.##" keeps at most two decimals and drops trailing zeros, so 12.5 prints as "12.5" and
    /// 12.345 as "12.35". InvariantCulture keeps the decimal point a dot on every locale.
    /// </summary>
    private const string LengthFormat = "0.##";
    /// <summary>
    /// Mass keeps four decimals because a small part in kilograms would otherwise round to 0.
    /// </summary>
    private const string MassFormat = "0.####";
    private const string VolumeFormat = "0";

    public static string Render(ModelGeometryIndex index)
    {
        ArgumentNullException.ThrowIfNull(index);

        List<string> lines = [];
        AppendEnvelope(index, lines);
        AppendMass(index, lines);
        AppendBodies(index, lines);
        AppendFeatures(index, lines);
        AppendHoles(index, lines);
        AppendCylinders(index, lines);
        AppendComponents(index, lines);
        AppendSymmetry(index, lines);
        AppendCoverage(index, lines);

        // This returns before the empty-scan notice is added. An index with nothing to list
        // produces an empty string, not a line saying nothing was read.
        if (lines.Count == 0)
        {
            return "";
        }

        // The notice goes at index 0 so it is read before any partial listing that follows it.
        if (index.IsEmpty)
        {
            // Said explicitly rather than left to be read off an empty listing: an absent feature in
            // a geometry view means "not read", and a scan that read nothing has to say so.
            lines.Insert(0, "GEOMETRY the scan read no solid features, bodies or holes — what follows is all it could measure, and an absent feature here is unknown rather than absent");
        }

        return string.Join("\n", lines);
    }

    private static void AppendEnvelope(ModelGeometryIndex index, List<string> lines)
    {
        ExtentsMm? box = index.Envelope;
        if (box is null)
        {
            return;
        }

        lines.Add(
            $"ENVELOPE {Len(box.LengthX)} x {Len(box.LengthY)} x {Len(box.LengthZ)} mm " +
            $"(X {Len(box.MinX)}..{Len(box.MaxX)}, Y {Len(box.MinY)}..{Len(box.MaxY)}, Z {Len(box.MinZ)}..{Len(box.MaxZ)})");
    }

    private static void AppendMass(ModelGeometryIndex index, List<string> lines)
    {
        MassFacts? facts = index.Mass;
        if (facts is null)
        {
            return;
        }

        List<string> parts = [];
        // A zero or negative mass, volume or area is treated as unmeasured and left out rather
        // than printed as 0.
        if (facts.MassKg is { } mass && mass > 0)
        {
            parts.Add("mass " + mass.ToString(MassFormat, CultureInfo.InvariantCulture) + " kg");
        }

        if (facts.VolumeMm3 is { } volume && volume > 0)
        {
            parts.Add("volume " + volume.ToString(VolumeFormat, CultureInfo.InvariantCulture) + " mm3");
        }

        if (facts.SurfaceAreaMm2 is { } area && area > 0)
        {
            parts.Add("surface " + area.ToString(VolumeFormat, CultureInfo.InvariantCulture) + " mm2");
        }

        if (facts.CenterOfMass is { } centre)
        {
            parts.Add("centre of mass " + Point(centre));
        }

        // If every mass fact was absent or non-positive, no line is added at all, not an empty
        // one.
        if (parts.Count > 0)
        {
            lines.Add(string.Join(", ", parts));
        }
    }

    private static void AppendBodies(ModelGeometryIndex index, List<string> lines)
    {
        // A single body is the part itself, so listing it would repeat the envelope. Zero bodies
        // also print nothing.
        if (index.Bodies.Count <= 1)
        {
            return;
        }

        lines.Add($"BODIES {index.Bodies.Count} separate bodies:");
        foreach (IndexedBody body in index.Bodies)
        {
            string span = body.Extents is { } box
                ? $" {Len(box.LengthX)} x {Len(box.LengthY)} x {Len(box.LengthZ)} at {Center(box)}"
                : "";
            lines.Add($"  {body.Name}{(body.IsSheet ? " (surface)" : "")}{span}");
        }
    }

    private static void AppendFeatures(ModelGeometryIndex index, List<string> lines)
    {
        if (index.Features.Count == 0)
        {
            return;
        }

        lines.Add($"FEATURES {index.Features.Count} in tree order (name, kind, extents mm, centre):");
        foreach (IndexedFeature feature in index.Features.Take(MaxListedFeatures))
        {
            string span = feature.Extents is { } box
                ? $" X {Len(box.MinX)}..{Len(box.MaxX)} Y {Len(box.MinY)}..{Len(box.MaxY)} Z {Len(box.MinZ)}..{Len(box.MaxZ)}"
                : "";
            string centre = feature.Centroid is { } where ? " centre " + Point(where) : "";
            List<string> flags = [];
            if (feature.Suppressed)
            {
                flags.Add("suppressed");
            }

            if (feature.InsideEnvelope)
            {
                flags.Add("internal");
            }

            string flag = flags.Count > 0 ? " [" + string.Join(",", flags) + "]" : "";
            // Only "other" gets the raw type name appended. A recognised kind is already specific,
            // and the suffix would only lengthen the line.
            string kind = string.Equals(feature.Kind, "other", StringComparison.Ordinal) && feature.TypeName.Length > 0
                ? feature.Kind + ":" + feature.TypeName
                : feature.Kind;

            lines.Add($"  {feature.Order}. {feature.Name} ({kind}){span}{centre}{flag}{RenderDimensions(feature)}");
        }

        // The count is taken from the full list, so it is positive only when the Take above
        // dropped items. Otherwise no trailing line is added.
        int cut = index.Features.Count - MaxListedFeatures;
        if (cut > 0)
        {
            lines.Add($"  ...{cut} further features not listed here");
        }
    }

    private static string RenderDimensions(IndexedFeature feature)
    {
        if (feature.Dimensions.Count == 0)
        {
            return "";
        }

        IEnumerable<string> parts = feature.Dimensions.Select(d =>
        {
            string marked = d.MarkedForDrawing ? "*" : "";
            string tol = d.ToleranceMinMm.HasValue || d.ToleranceMaxMm.HasValue
                ? $" {Signed(d.ToleranceMinMm)}/{Signed(d.ToleranceMaxMm)}"
                : "";
            return $"{d.Name}={Len(d.ValueMm)}{marked}{tol}";
        });
        return " dims " + string.Join(" ", parts);
    }

    private static void AppendHoles(ModelGeometryIndex index, List<string> lines)
    {
        if (index.Holes.Count == 0)
        {
            return;
        }

        // Diameter is rounded only here, for grouping. The per-instance values keep full precision
        // in the payload; 2.5 and 2.49 are distinct sizes, 2.50 and 2.500001 are not.
        // Position is NOT part of the key and is shown per instance beneath: that is what makes a
        // pattern readable.
        var groups = index.Holes
            .GroupBy(h => new
            {
                Diameter = Math.Round(h.DiameterMm, 2),
                h.Kind,
                h.IsThrough,
                h.Threaded,
                Depth = h.DepthMm is { } d ? Math.Round(d, 2) : (double?)null,
                Cbore = h.CounterboreDiameterMm is { } c ? Math.Round(c, 2) : (double?)null,
                Csink = h.CountersinkDiameterMm is { } s ? Math.Round(s, 2) : (double?)null,
                h.FastenerSize,
                h.FeatureName,
                Axis = h.Axis?.DominantAxis ?? GeometryAxis.Z,
            })
            .OrderByDescending(g => g.Count());

        lines.Add($"HOLES {index.Holes.Count} instances in {groups.Count()} group(s):");
        foreach (var group in groups)
        {
            IndexedHole first = group.First();
            StringBuilder line = new();
            line.Append($"  {group.Count()}x D{Len(group.Key.Diameter)}");
            if (first.Threaded)
            {
                line.Append(first.FastenerSize is { Length: > 0 } s ? $" tapped {s}" : " tapped");
            }

            // Through wins over depth. A blind hole with no positive depth prints "blind" rather
            // than a zero depth.
            line.Append(group.Key.IsThrough ? " through" : first.DepthMm is > 0 ? $" deep {Len(first.DepthMm.Value)}" : " blind");
            if (first.CounterboreDiameterMm is > 0)
            {
                line.Append($" cbore D{Len(first.CounterboreDiameterMm.Value)}");
            }

            if (first.CountersinkDiameterMm is > 0)
            {
                line.Append($" csink D{Len(first.CountersinkDiameterMm.Value)}");
            }

            line.Append($" axis {GeometryAxis.Name(group.Key.Axis)}");

            // The boss or tab the cavity is cut in, resolved through the topology map. Without it
            // two identical blind cavities are indistinguishable in this view, and the one that
            // belongs on an axis line is a guess.
            string owner = first.FeatureName;
            if (owner is { Length: > 0 })
            {
                line.Append($" from {owner}");
            }

            // Positions are capped at MaxListedHolePositions per group, and holes with no position
            // are skipped rather than counted as missing. The elided count below therefore covers
            // only positioned holes beyond the cap.
            List<string> located = group.Where(h => h.Position is not null).Take(MaxListedHolePositions).Select(h => Point(h.Position!)).ToList();
            if (located.Count > 0)
            {
                line.Append(" at " + string.Join(" ", located));
            }

            int elided = group.Count(h => h.Position is not null) - located.Count;
            if (elided > 0)
            {
                line.Append($" (+{elided} more positions)");
            }

            lines.Add(line.ToString());
        }
    }

    private static void AppendCylinders(ModelGeometryIndex index, List<string> lines)
    {
        // Internal bores are already summarised as holes. What this list is for is the external
        // round faces no hole describes: a boss, a pin, a barrel, each with its own diameter.
        List<IndexedCylinder> external = index.Cylinders
            .Where(c => c.IsBore is false)
            .OrderByDescending(c => c.RadiusMm)
            .ToList();
        if (external.Count == 0)
        {
            return;
        }

        lines.Add($"EXTERNAL ROUND FACES {external.Count} (turned/boss diameters):");
        foreach (IndexedCylinder cylinder in external.Take(MaxListedCylinders))
        {
            string axis = cylinder.Axis is { } a ? GeometryAxis.Name(a.DominantAxis) : "?";
            // The span needs both extents and an axis, because the span is measured along the
            // axis's dominant direction.
            string span = cylinder.Extents is { } box && cylinder.Axis is { } d
                ? " spans " + Len(box.MinAlong(d.DominantAxis)) + ".." + Len(box.MaxAlong(d.DominantAxis))
                : "";
            string centre = cylinder.Center is { } where ? " centre " + Point(where) : "";
            string owner = cylinder.OwningFeature is { Length: > 0 } name ? " from " + name : "";

            // The radius is doubled because the line reports a diameter, matching the hole groups'
            // D prefix.
            lines.Add($"  D{Len(cylinder.RadiusMm * 2)} axis {axis}{span}{centre}{owner}");
        }

        int cut = external.Count - MaxListedCylinders;
        if (cut > 0)
        {
            lines.Add($"  ...{cut} further round faces not listed here");
        }
    }

    private static void AppendComponents(ModelGeometryIndex index, List<string> lines)
    {
        if (index.Components.Count == 0)
        {
            return;
        }

        lines.Add($"COMPONENTS {index.Components.Count} unique:");
        foreach (IndexedComponent component in index.Components.Take(MaxListedComponents))
        {
            string count = component.InstanceCount > 1 ? $" x{component.InstanceCount}" : "";
            string at = component.Position is { } where ? " at " + Point(where) : "";
            string size = component.Extents is { } box ? $" {Len(box.LengthX)}x{Len(box.LengthY)}x{Len(box.LengthZ)}" : "";
            string config = component.Configuration is { Length: > 0 } cfg ? " [" + cfg + "]" : "";
            string type = component.PartType is { Length: > 0 } t ? " (" + t + ")" : "";

            // A note an author has written on purpose is usually where an interface is named,
            // such as the part it mates with. Without it two same-configuration subassemblies are
            // identical here and nothing says they are not interchangeable.
            string note = component.Description is { Length: > 0 } text ? " \"" + Described(text) + "\"" : "";
            lines.Add($"  {component.Name}{count}{type}{config}{note}{size}{at}{(component.Suppressed ? " suppressed" : "")}");
        }

        int cut = index.Components.Count - MaxListedComponents;
        if (cut > 0)
        {
            lines.Add($"  ...{cut} further components not listed here");
        }
    }

    /// <summary>
    /// Trims a component note to something that still identifies what it is without spending the
    /// budget the rest of the digest needs.
    /// </summary>
    private static string Described(string description)
    {
        string text = description.ReplaceLineEndings(" ").Trim();
        // The cut happens after line endings become spaces and the ends are trimmed, so the
        // 60-character limit counts visible text. A longer note keeps 60 characters plus "…".
        return text.Length <= MaxDescriptionChars ? text : text[..MaxDescriptionChars] + "…";
    }

    private static void AppendSymmetry(ModelGeometryIndex index, List<string> lines)
    {
        SymmetryFacts symmetry = index.Symmetry;
        if (symmetry.MirrorPlanes.Count == 0 && symmetry.RotationalAxis is null)
        {
            return;
        }

        List<string> parts = [];
        if (symmetry.MirrorPlanes.Count > 0)
        {
            parts.Add("mirror about " + string.Join(" and ", symmetry.MirrorPlanes));
        }

        // A rotational axis that is present but empty is skipped, even though it still counts as
        // symmetry in the check above.
        if (symmetry.RotationalAxis is { Length: > 0 } axis)
        {
            parts.Add("rotational about " + axis);
        }

        lines.Add("SYMMETRY " + string.Join("; ", parts) + (symmetry.Basis is { Length: > 0 } basis ? " (" + basis + ")" : ""));
    }

    private static void AppendCoverage(ModelGeometryIndex index, List<string> lines)
    {
        // The generic partial warning appears only when no diagnostics exist. When diagnostics are
        // present, they are taken to explain the gap themselves.
        if (index.Truncated && index.Diagnostics.Count == 0)
        {
            // A truncated index that says nothing is worse than one that says it truncated: an absent
            // feature reads as a feature that is not there.
            lines.Add("COVERAGE partial — this scan did not reach the whole model, so features may be missing from this index. Do not treat an absent feature as proof it does not exist.");
        }

        foreach (string diagnostic in index.Diagnostics)
        {
            lines.Add("COVERAGE " + diagnostic);
        }
    }

    private static string Len(double value)
    {
        return value.ToString(LengthFormat, CultureInfo.InvariantCulture);
    }

    private static string Signed(double? value)
    {
        // Null prints as "0", so a one-sided tolerance still shows both slots. For example, min
        // null and max 0.05 gives "0/+0.05", and -0.1 gives "-0.1". An exact zero prints without a
        // sign.
        return value is { } number
            ? number.ToString("+0.##;-0.##;0", CultureInfo.InvariantCulture)
            : "0";
    }

    private static string Point(PointMm point)
    {
        return $"({Len(point.X)},{Len(point.Y)},{Len(point.Z)})";
    }

    private static string Center(ExtentsMm box)
    {
        return $"({Len(box.CenterX)},{Len(box.CenterY)},{Len(box.CenterZ)})";
    }
}
