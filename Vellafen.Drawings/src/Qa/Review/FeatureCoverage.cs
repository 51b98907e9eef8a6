using System.Globalization;
using System.Text.RegularExpressions;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Qa.Review;

// Every sizeable element of the part: the listed features of the feature tree, the holes grouped by
// size, and the convex radii grouped by size and owner. The sized/not-sized test is the page text:
// a feature counts as sized while some collected dimension matches one of its own dimension names
// or is attached to it, or a note is attached to it; a hole or radius counts as sized while a
// diametric or radial dimension has its size, or a note prints its diameter (or, for a bend, its
// radius).
/// <summary>
/// Enumerates the part's sizeable elements (feature tree, hole groups, bend radii), grades each as
/// sized / not-sized / unknown from the page text, and lists the assembly's components — matching
/// the geometry index to the drawing.
/// </summary>
public static class FeatureCoverage
{
    /// <summary>The stable id of the part.</summary>
    public const string PartId = "F0";
    private static readonly string BomTable = ReviewPack.TypeOf("swTableAnnotation_BillOfMaterials");
    private const string FeatureKind = "F";
    private const string ComponentKind = "C";
    private const int MassDecimals = 4;
    private const int SizeDecimals = 2;
    internal const double SameSizeMm = 0.05;

    // Bends first: a flange is both a bend and an extrusion.
    private static readonly Regex BendTypes = new(
        "OneBend|SketchBend|EdgeFlange|Hem|Jog|MiterFlange|FlatPattern|SM3dBend|Fold|UnFold|ProcessBends|FlattenBends",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Sheet metal features that form the body itself.
    private static readonly Regex SheetBodyTypes = new(
        "BaseFlange|SMBaseFlange|SolidToSheetMetal|SheetMetal",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex FilletTypes = new("Fillet|ConstRadius", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex ChamferTypes = new("Chamfer", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex HoleTypes = new("HoleWzd|Hole|CosmeticThread|Thread", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex BendNames = new("bend|flange|hem|jog|miter", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex BaseFlangeName = new("base[- ]?flange", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex SlotNames = new("slot", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex HoleNames = new("hole|tap|thread|cbore|csk", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private const char NameSeparator = '@';
    private const int DimensionNameParts = 2;

    private static readonly string[] UnknownAttachments = ["unread", "unclassified", "model_item"];
    private static readonly string[] Unlisted = ["sketch", "reference"];

    private const string NotLoaded = "F0 the part is not loaded: its features, sizes and coverage are unknown";
    private const string FeaturesUnread = "(features not read: coverage unknown for every feature)";

    /// <summary>The review class of a feature, from its type and its feature-tree name.</summary>
    public static string ClassOf(string? featureName, string? typeName, string? geometryKind = null)
    {
        string type = typeName ?? "";
        // Type order matters: bend is tested first, so a flange type that also reads as something
        // else stays a bend.
        if (BendTypes.IsMatch(type)) return "bend";
        if (FilletTypes.IsMatch(type) || geometryKind == "fillet") return "fillet";
        if (ChamferTypes.IsMatch(type) || geometryKind == "chamfer") return "chamfer";
        if (HoleTypes.IsMatch(type) || geometryKind == "hole") return "hole";

        // A known type that matched nothing above is "other", unless its name calls it a slot;
        // only then, or without a type, does the feature-tree name decide.
        string name = featureName ?? "";
        // A slot name overrides any known type here, so "SlotCut" of type Extrude still falls
        // through to the name tests and can become "slot".
        if (type.Length > 0 && !SlotNames.IsMatch(name)) return "other";

        // The feature named "base-flange" is the body itself.
        if (BaseFlangeName.IsMatch(name)) return "other";
        if (BendNames.IsMatch(name)) return "bend";
        if (FilletTypes.IsMatch(name)) return "fillet";
        if (ChamferTypes.IsMatch(name)) return "chamfer";
        if (SlotNames.IsMatch(name)) return "slot";
        return HoleNames.IsMatch(name) ? "hole" : "other";
    }

    // A bend, or a sheet metal feature that forms the body, owns bend radii.
    private static bool FormsBendRadii(IndexedFeature? source) =>
        source is { } && (ClassOf(source.Name, source.TypeName, source.Kind) == "bend"
            || SheetBodyTypes.IsMatch(source.TypeName) || BaseFlangeName.IsMatch(source.Name));

    /// <summary>Adds the part, its features or holes or radii, and (for an assembly) its components.</summary>
    internal static void AddTo(ReviewPack pack, ModelContextSummary? model)
    {
        PackBudget budget = PackBudget.ForDrawing();
        if (model is null)
        {
            pack.PartLoaded = false;
            pack.Fit("part", "THE PART", "part", budget, [NotLoaded], null);
            return;
        }

        pack.PartLoaded = true;

        // An attachment the reader could not classify leaves feature names and diameters missing from
        // the collected dimensions, so coverage computed from that set is unknown instead of not-sized.
        bool unknown = pack.AttachmentsUnread
            || pack.All<PackDimension>().Any(dimension => UnknownAttachments.Contains(dimension.AttachmentStatus, StringComparer.Ordinal));
        string part = Part(pack, model);
        List<string> lines = [part];
        if (model.Geometry is null) lines.Add(FeaturesUnread);
        else lines.AddRange(Features(pack, model.Geometry, model.IsSheetMetal, unknown));

        pack.Fit("part", "THE PART", "part", budget, lines, null);
        if (pack.IsAssembly) pack.Fit("components", "COMPONENTS", "part", budget, Components(pack), "part");
    }

    private static string Part(ReviewPack pack, ModelContextSummary model)
    {
        // The envelope is sorted largest first, so 10 x 40 x 25 prints as 40 x 25 x 10 whatever
        // the model axes are.
        List<double> envelope = (model.BoundingBoxMm ?? EnvelopeOf(model.Geometry?.Envelope)).OrderByDescending(size => size).ToList();
        double? mass = model.MassKg ?? model.Geometry?.Mass?.MassKg;
        // Mass is rounded once to 4 decimals and the same value is both stored and printed.
        double? massKg = mass is { } value ? Math.Round(value, MassDecimals) : null;
        var quantities = new PartQuantities(massKg, MassDecimals, envelope, null);
        pack.Add(new PackFeature(PartId, model.File, model.File, "other", Coverage.Unknown, quantities));
        string part = PartId + " part " + model.File
            + "; envelope " + (envelope.Count > 0 ? string.Join(" x ", envelope.Select(size => Rounded(size, SizeDecimals))) : "unread") + " mm; "
            + "material " + (model.Material is { Length: > 0 } material ? PackText.Quoted(material) : "none assigned") + "; "
            + "mass " + (quantities.MassKg is { } shown ? Rounded(shown, MassDecimals) + " kg" : "unread") + "; "
            + "type " + PartType(model);
        if (model.IsSheetMetal) part += "; sheet metal";
        if (model.HasFlatPattern) part += "; has flat pattern";
        return part;
    }

    private static string PartType(ModelContextSummary model) =>
        string.Equals(model.DocType, "assembly", StringComparison.OrdinalIgnoreCase)
            ? "assembly"
            : DrawingPartTypes.Normalize(model.PartTypeGuess);

    private static IReadOnlyList<double> EnvelopeOf(ExtentsMm? extents) =>
        extents is null ? [] : [extents.MaxX - extents.MinX, extents.MaxY - extents.MinY, extents.MaxZ - extents.MinZ];

    private static IEnumerable<string> Features(
        ReviewPack pack, ModelGeometryIndex geometry, bool sheetMetal, bool unknown)
    {
        int ordinal = 0;

        foreach (IndexedFeature feature in geometry.Features.Where(Listed))
        {
            // One counter numbers features, hole groups and radius groups in that order, so ids
            // run F1, F2, … across all three and are not stable when a feature is added.
            string id = FeatureKind + (++ordinal);
            string kind = ClassOf(feature.Name, feature.TypeName, feature.Kind);
            List<string> by = SizedBy(pack, feature);
            Coverage coverage = by.Count > 0 ? Coverage.Sized : unknown ? Coverage.Unknown : Coverage.NotSized;
            pack.Add(new PackFeature(id, feature.Name, feature.Name, kind, coverage,
                new PartQuantities(null, 0, [], OneDiameterOf(geometry, feature.Name))));
            string extra = feature.InsideEnvelope ? " [internal]" : "";
            yield return $"{id} {feature.Name} ({feature.Kind}){extra}; {State(coverage, by)}";
        }

        // Every hole per size: a named feature may own several.
        foreach (IGrouping<(double Diameter, bool Through, double? Depth, bool Threaded, string Fastener, string? Feature), IndexedHole> group in geometry.Holes
            .GroupBy(HoleKey))
        {
            string id = FeatureKind + (++ordinal);
            IndexedHole hole = group.First();
            var (kind, why) = HoleClass(geometry.Features.FirstOrDefault(feature =>
                string.Equals(feature.Name, hole.FeatureName, StringComparison.Ordinal)), hole, sheetMetal);
            List<string> by = HoleSizedBy(pack, hole.DiameterMm, kind);
            // Unclassified holes stay unknown even with a full set of attachments, since nothing
            // says whether the page should size them.
            Coverage coverage = by.Count > 0 ? Coverage.Sized : unknown || kind == "unclassified" ? Coverage.Unknown : Coverage.NotSized;

            // A threaded hole's group states no minimum size: its reported diameter is not the
            // nominal, which the description below names.
            double? minimum = hole.Threaded ? null : hole.DiameterMm;
            pack.Add(new PackFeature(id, why, hole.FeatureName ?? "", kind, coverage,
                new PartQuantities(null, 0, [], minimum)));
            yield return $"{id} {group.Count()}x Ø{Rounded(hole.DiameterMm, SizeDecimals)} {HoleForm(hole)} "
                       + $"({why}) from {hole.FeatureName ?? "an unnamed feature"}; {State(coverage, by)}";
        }

        // Radii per size and owner: sheet metal bend radii, fillets and any other round. Only
        // cylinders known not to be bores.
        foreach (IGrouping<(double Radius, string? Owner), IndexedCylinder> group in geometry.Cylinders
            .Where(cylinder => cylinder.IsBore == false)
            .GroupBy(cylinder => (Radius: Math.Round(cylinder.RadiusMm, SizeDecimals), cylinder.OwningFeature)))
        {
            string id = FeatureKind + (++ordinal);
            IndexedCylinder cylinder = group.First();
            IndexedFeature? source = geometry.Features.FirstOrDefault(feature =>
                string.Equals(feature.Name, cylinder.OwningFeature, StringComparison.Ordinal));
            string kind = FormsBendRadii(source) ? "bend"
                : source is { } && ClassOf(source.Name, source.TypeName, source.Kind) == "fillet" ? "fillet"
                : "round";
            // A round of radius 2.5 mm is matched as a 5 mm diameter, so radial 2.5 and Ø5 both
            // size it.
            double diameter = 2 * cylinder.RadiusMm;
            List<string> by = HoleSizedBy(pack, diameter, kind);
            // Bend and fillet radii without a match are unknown rather than not-sized; only a
            // plain external round can be reported as not sized.
            Coverage coverage = by.Count > 0 ? Coverage.Sized : unknown || kind != "round" ? Coverage.Unknown : Coverage.NotSized;
            pack.Add(new PackFeature(id, kind + " radius", cylinder.OwningFeature ?? "", kind, coverage,
                new PartQuantities(null, 0, [], 2 * cylinder.RadiusMm)));
            yield return $"{id} R{Rounded(cylinder.RadiusMm, SizeDecimals)} "
                       + $"{(kind == "round" ? "external round" : kind + " radius")} "
                       + $"from {cylinder.OwningFeature ?? "an unnamed feature"}; {State(coverage, by)}";
        }
    }

    // The feature's hole diameter, but only when its holes all share one.
    private static double? OneDiameterOf(ModelGeometryIndex geometry, string? feature)
    {
        List<IndexedHole> own = geometry.Holes
            .Where(hole => string.Equals(hole.FeatureName, feature, StringComparison.Ordinal)).ToList();
        List<double> diameters = own.Select(hole => Math.Round(hole.DiameterMm, SizeDecimals)).Distinct().ToList();

        // A tapped hole's reported diameter is not a size the page states, so a threaded feature
        // never collapses to a single diameter.
        return diameters.Count != 1 || own.Any(hole => hole.Threaded) ? null : diameters[0];
    }

    private static bool Listed(IndexedFeature feature) =>
        !feature.Suppressed
        && !Unlisted.Contains(feature.Kind, StringComparer.Ordinal)
        && !feature.Name.Contains('<', StringComparison.Ordinal);

    // Through and blind holes of the same diameter are different holes.
    private static (double Diameter, bool Through, double? Depth, bool Threaded, string Fastener, string? Feature) HoleKey(IndexedHole hole) =>
        (Math.Round(hole.DiameterMm, SizeDecimals), hole.IsThrough, hole.DepthMm is { } depth ? Math.Round(depth, SizeDecimals) : null,
            hole.Threaded, hole.FastenerSize, hole.FeatureName);

    // A hole owned by a bend or body-forming feature is a bend radius, one owned by a fillet is a
    // fillet radius; in sheet metal an unthreaded hole not owned by a hole feature stays unclassified.
    private static (string Kind, string Why) HoleClass(IndexedFeature? source, IndexedHole hole, bool sheetMetal)
    {
        // Ownership decides before hole type, so a hole cut by a flange counts as a bend radius
        // and is sized by an R note.
        if (FormsBendRadii(source)) return ("bend", "bend radius, not a hole");
        if (source is { } && ClassOf(source.Name, source.TypeName, source.Kind) == "fillet") return ("fillet", "fillet radius, not a hole");
        // In sheet metal a round edge from an unnamed or non-hole feature cannot be told from a
        // hole or slot end, so it is left unclassified rather than counted as an unsized hole.
        if (sheetMetal && !hole.Threaded && (source is null || ClassOf(source.Name, source.TypeName, source.Kind) != "hole")) return ("unclassified", "round edge, hole or slot end, not classified");
        return ("hole", "hole");
    }

    private static string HoleForm(IndexedHole hole)
    {
        string form = hole.IsThrough
            ? "through"
            : hole.DepthMm is { } depth ? "depth " + Rounded(depth, SizeDecimals) : "blind";
        // An empty fastener size leaves a double space, which the replace collapses: "tapped
        // through" becomes "tapped through".
        if (hole.Threaded) form = ("tapped " + hole.FastenerSize + " " + form).Replace("  ", " ", StringComparison.Ordinal);
        if (hole.CounterboreDiameterMm is { } cbore) form += " cbore Ø" + Rounded(cbore, SizeDecimals);
        if (hole.CountersinkDiameterMm is { } csk) form += " csk Ø" + Rounded(csk, SizeDecimals);
        return form;
    }

    // A dimension sizes a feature when its full name matches one of the feature's own dimensions or
    // it is attached to the feature; a note, when it is attached to the feature.
    private static List<string> SizedBy(ReviewPack pack, IndexedFeature feature)
    {
        HashSet<string> names = feature.Dimensions
            .Select(dimension => DimensionKey(dimension.Name))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return pack.All<PackDimension>()
            .Where(dimension => dimension.FullName is { } full && names.Contains(DimensionKey(full))
                                || dimension.Attachments.Any(attachment => Names(attachment, feature.Name)))
            .Select(dimension => dimension.Id)
            .Concat(pack.All<PackNote>()
                .Where(note => note.Attachments.Any(attachment => Names(attachment, feature.Name)))
                .Select(note => note.Id))
            .Distinct()
            .ToList();
    }

    internal static bool Names(DdmAttachment attachment, string? feature) =>
        string.Equals(attachment.Feature, feature, StringComparison.Ordinal)
        || attachment.AdjacentFeatures.Contains(feature, StringComparer.Ordinal);

    // "D1@Sketch2": the name is the dimension's own — "D1@Extrude2" is another one that happens to
    // carry the same label.
    private static string DimensionKey(string name) =>
        string.Join(NameSeparator, name.Split(NameSeparator).Take(DimensionNameParts));

    private static List<string> HoleSizedBy(ReviewPack pack, double diameterMm, string featureClass)
    {
        string printedDiameter = Rounded(diameterMm, SizeDecimals);

        // A diametric dimension states the diameter; a radial dimension states half of it.
        List<string> by = pack.All<PackDimension>()
            .Where(dimension => dimension.Value is { } value && (
                IsDiametric(dimension) && Math.Abs(value - diameterMm) <= SameSizeMm
                || dimension.Type == "radial" && Math.Abs(2 * value - diameterMm) <= SameSizeMm))
            .Select(dimension => dimension.Id)
            .ToList();

        // A note that prints the diameter, or for a bend the radius.
        string printedRadius = Rounded(diameterMm / 2, SizeDecimals);
        by.AddRange(pack.All<PackNote>()
            .Where(note => Regex.IsMatch(note.Printed, @"Ø\s*" + Regex.Escape(printedDiameter) + @"\b(?!\.\d*[1-9])")
                           || featureClass == "bend"
                               && Regex.IsMatch(note.Printed, @"\bR\s*" + Regex.Escape(printedRadius) + @"\b(?!\.\d*[1-9])"))
            .Select(note => note.Id));
        return by;
    }

    internal static bool IsDiametric(PackDimension dimension) => dimension.IsHoleCallout || dimension.Diametric || dimension.Type == "diameter";

    private static string State(Coverage coverage, IReadOnlyList<string> by) =>
        coverage switch
        {
            Coverage.Sized => "sized by " + PackText.Joined(by),
            Coverage.NotSized => "not sized",
            _ => "unknown",
        };

    private static IReadOnlyList<string> Components(ReviewPack pack)
    {
        // A balloon's printed text is its item number: matching it against table rows' part numbers
        // would match any row whose code is "1", and pass the missing-row check on that row's strength.
        HashSet<string> ballooned = pack.All<PackBalloon>().Select(balloon => balloon.Printed).ToHashSet(StringComparer.OrdinalIgnoreCase);
        List<string> lines = [];
        int ordinal = 0;
        foreach (PackTable table in pack.All<PackTable>().Where(table => string.Equals(table.Type, BomTable, StringComparison.Ordinal)))
        {
            // First throws when no document table carries the pack table's source id, so every
            // listed BOM table must come from the document.
            DdmTable source = pack.Document.Tables.First(candidate => candidate.Id == table.SourceId);
            foreach (IReadOnlyList<string> row in table.Rows.Where(row => row.Count > 0))
            {
                // The first cell is the item number that balloons print; it is cleaned to 24
                // characters before lookup, so a longer item never matches its balloon.
                string item = PackText.Clean(row[0], 24);
                // The description is the next two cells, each cut to 24 characters; a one-cell row
                // gives an empty description.
                string description = string.Join(" ", row.Skip(1).Take(2).Select(cell => PackText.Clean(cell, 24)));
                PackComponent component = pack.Add(new PackComponent(
                    ComponentKind + (++ordinal), description, "bom:" + table.Id + ":" + item, item, ballooned.Contains(item)));
                lines.Add($"{component.Id} item {item} {PackText.Quoted(description)} qty {ReviewPack.QuantityOf(source, row) ?? "?"}; BOM row in {table.Id}; "
                          + (component.Ballooned ? "ballooned" : "NO BALLOON"));
            }
        }
        return lines;
    }

    /// <summary>
    /// Invariant culture keeps the decimal point, which the note patterns above depend on when they
    /// search printed text.
    /// </summary>
    private static string Rounded(double value, int decimals) => Math.Round(value, decimals).ToString(CultureInfo.InvariantCulture);
}
