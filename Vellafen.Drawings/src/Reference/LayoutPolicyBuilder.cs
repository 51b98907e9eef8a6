using System.Text.RegularExpressions;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Model;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Reference;

/// <summary>
/// Reduces observed drawing structure to a normalized layout policy (zones, roles, routes) and merges many
/// observations into one policy with confidence and variability.
/// </summary>
public static class LayoutPolicyBuilder
{
    /// <summary>
    /// Any sheet with an extent at or below this is treated as having no known size.
    /// </summary>
    internal const double MinimumSheetExtentMeters = 0.000001;
    internal const double SheetSizeMatchToleranceMeters = 0.000001;

    /// <summary>True when every sheet the drawing has shares one size, within the canonical tolerance.</summary>
    internal static bool EverySheetSharesOneSize(
        IReadOnlyList<DrawingSheetInfo> sheets, double w, double h) =>
        sheets.All(s =>
            Math.Abs((s.WidthMeters ?? 0) - w) <= SheetSizeMatchToleranceMeters &&
            Math.Abs((s.HeightMeters ?? 0) - h) <= SheetSizeMatchToleranceMeters);

    // a text that could be a title-block field sits within this distance, in normalized coordinates, of the
    // block's median position; farther texts are dropped as outliers.
    private const double TitleBlockOutlierRadius = 0.3;

    /// <summary>
    /// The fewest matching field texts a title block has to show, and the weakest cluster this will still call
    /// "the title block": one coincidentally-named text never names the block.
    /// </summary>
    public const int SmallestTitleBlockCluster = 3;

    private const double BorderMargin = 0.05;
    private const double TitleBlockPadding = 0.02;
    private const double TitleBlockBandTop = 0.34;
    private const double SheetNearEdge = 0;
    private const double SheetFarEdge = 1;

    private static readonly string[] TitleBlockVocabulary =
    [
        "MATERIAL", "PAINT", "FINISH", "SCALE", "SIZE", "SHEET", "DWG", "DRAWN", "CHECKED",
        "APPROVED", "REVISION", "REV.", "WEIGHT", "FOLDER", "CAD FILE", "TITLE", "PART NO",
        "UNLESS OTHERWISE SPECIFIED", "TOLERANCES", "FRACTIONS", "DECIMALS", "ANGLES",
        "CREATED", "LAST SAVE", "LAST SAVED"
    ];

    /// <summary>Derives a normalized layout policy from one observed drawing structure.</summary>
    public static LayoutPolicy? FromStructure(DrawingStructure? structure, Ddm.FormatRuling? ruling = null)
    {
        if (structure is null)
        {
            return null;
        }

        var sheets = structure.Sheets ?? [];
        var firstSheet = sheets.FirstOrDefault();
        var w = firstSheet?.WidthMeters ?? 0;
        var h = firstSheet?.HeightMeters ?? 0;
        // Sizes at or below one micrometre count as unknown. This also covers missing sizes, which
        // read as 0.
        var sizeKnown = w > MinimumSheetExtentMeters && h > MinimumSheetExtentMeters;

        // Coordinates normalize against the first sheet, so a drawing whose sheets differ in size leaves all
        // positions unlearned — recorded, so the gap is visible rather than silently measured against the wrong sheet.
        var everySheetSizeMatches = EverySheetSharesOneSize(sheets, w, h);
        // Positions are normalized only when the size is known and every sheet matches it within
        // one micrometre.
        var canNormalize = sizeKnown && everySheetSizeMatches;
        if (sizeKnown && !everySheetSizeMatches)
        {
            structure.Diagnostics.Add($"'{structure.File}' mixes sheet sizes across {sheets.Count} sheets and a view or note does not say " +
                $"which sheet it sits on, so no position could be normalized — layout positions were left unlearned rather than measured against the wrong sheet.");
        }

        var policy = new LayoutPolicy
        {
            SheetSizeClass = firstSheet?.PaperSize,
            Orientation = sizeKnown ? SheetOrientations.Of(w, h) : null,
            TemplateName = firstSheet?.TemplateName,
            SourceCount = 1,
            Confidence = 0.8,
            Variability = nameof(PatternVariability.Unknown)
        };

        var pairs = new List<(DrawingViewInfo Info, ViewLayoutRule Rule)>();
        foreach (var info in structure.Views ?? [])
        {
            var center = CenterOf(info);
            // Positions divide by the first sheet's size. For example, a center of (0.21, 0.14) m
            // on a 0.42 × 0.297 m sheet becomes about (0.5, 0.471), which ZoneOf files as
            // "middle_center". Without a usable size the center stays null and the zone stays
            // empty.
            double[]? norm = canNormalize && center is not null
                ? [center[0] / w, center[1] / h]
                : null;

            pairs.Add((info, new ViewLayoutRule
            {
                Role = LayoutRoleOf(info.Type),
                Zone = norm is not null ? ZoneOf(norm[0], norm[1]) : "",
                NormalizedCenter = norm,
                Label = info.Label ?? FirstLabel(info),
                OrientationName = info.Exploded == true ? null : info.OrientationName,
                Exploded = info.Exploded == true ? true : null,
                SourceViewKind = SourceViewKindOf(info),
                ReferencedConfiguration = info.ReferencedConfiguration,
                DisplayMode = info.DisplayMode,
                EdgesInShadedMode = info.EdgesInShadedMode,
                ScaleMode = ScaleModeOf(info, firstSheet?.ScaleDecimal),
                ScaleDecimal = info.Scale,
                SourceCount = 1,
                Confidence = 0.8,
                Variability = nameof(PatternVariability.Unknown)
            }));
        }

        // The order matters. This step first renames projected views to right/left/top/bottom and
        // sets their RelativeTo. AssignRelativeTo then treats the renamed views as independents
        // and leaves their RelativeTo alone, since it only assigns owners to section, detail and
        // auxiliary views.
        InferProjectedOrientations(pairs);
        AssignRelativeTo(pairs);

        policy.Views = pairs.Select(p => p.Rule).ToList();
        // The first isometric view that has a zone sets the corner. Isometric views that could not
        // be normalized are passed over.
        policy.IsoCorner = policy.Views.FirstOrDefault(r => r.Role == "isometric" && !string.IsNullOrEmpty(r.Zone))?.Zone;

        var titleBlockRegion = canNormalize ? TitleBlockRegion(structure, w, h) : null;

        // A positioned TitleBlock table outranks the text cluster. The cluster only supplies the
        // zone when no such table exists.
        policy.TitleBlock = ZoneFromTable(structure, "TitleBlock", w, h, canNormalize) ?? titleBlockRegion?.Zone;
        if (policy.TitleBlock is not null)
        {
            var tb = titleBlockRegion?.Bbox;
            // The extent always comes from the text cluster, even when the zone came from a
            // TitleBlock table. A drawing with such a table but too few field texts gets a zone
            // with no bbox.
            if (tb?.Length >= 4)
            {
                // The block's extent, ruled by the drawing's own format rules when a ruling is given.
                policy.TitleBlock.NormalizedBbox = (ruling?.Normalized().RuledBoxAround(tb) ?? tb)
                    .Select(v => Math.Round(v, 3)).ToArray();
            }
        }
        policy.RevisionTable = ZoneFromTable(structure, "RevisionBlock", w, h, canNormalize);
        policy.RevisionTableColumns = ColumnTitlesOf(structure, "RevisionBlock");
        policy.RevisionTableForm = FormOf(FindTable(structure, "RevisionBlock"));
        policy.BomTable = ZoneFromTable(structure, "BillOfMaterials", w, h, canNormalize);
        policy.BomTableColumns = ColumnTitlesOf(structure, "BillOfMaterials");
        policy.BomTableForm = FormOf(FindTable(structure, "BillOfMaterials"));
        policy.BomTableType = BomDepthOf(FindTable(structure, "BillOfMaterials"));
        policy.NotesBlock = ZoneFromNotes(structure, w, h, canNormalize, titleBlockRegion?.Bbox);
        policy.NoteAnchors = BuildNoteAnchors(structure, w, h, canNormalize, titleBlockRegion?.Bbox, policy.NotesBlock?.Zone);

        // Views with zero dimensions still count toward the average, which lowers the density.
        var dims = (structure.Views ?? []).Select(v => v.DimensionCount).ToList();
        if (dims.Count > 0)
        {
            var avg = dims.Average();
            policy.AvgDimensionsPerView = Math.Round(avg, 2);
            // sparse (<=3), medium (<=8), dense above.
            policy.DimensionDensity = DensityToken(avg);
        }

        return policy;
    }

    private static double[]? CenterOf(DrawingViewInfo v)
    {
        var o = v.Outline;
        if (o?.Length >= 4)
        {
            // An outline is read as [x1, y1, x2, y2], and its midpoint is preferred over the
            // insertion position. For example, [0.1, 0.05, 0.3, 0.15] gives (0.2, 0.1).
            return [(o[0] + o[2]) / 2, (o[1] + o[3]) / 2];
        }

        var p = v.Position;
        if (p?.Length >= 2)
        {
            return [p[0], p[1]];
        }

        return null;
    }

    /// <summary>
    /// Normalizes a raw drawing-view type to the layout-dialog token: short tokens (iso, aux, flat, projected)
    /// map to their long form, an empty type is a named view, anything else passes through.
    /// </summary>
    public static string LayoutRoleOf(string? rawType)
    {
        var t = (rawType ?? "").Trim().ToLowerInvariant();
        return t switch
        {
            "front" or "right" or "top" or "left" or "back" or "rear" or "bottom" => t,
            "iso" => "isometric",
            "detail" => "detail",
            "auxiliary" => "auxiliary",
            "section" => "section",
            "projected" => "projected_view",
            "flat_pattern" => "flat_pattern",
            "flat" => "flat_pattern",
            "aux" => "auxiliary",
            "" => "named",
            _ => t
        };
    }

    /// <summary>
    /// The raw origin family of a view, read from its raw drawing-view type. Null when the raw type carries no
    /// origin fact beyond what the normalized role already says.
    /// </summary>
    private static string? SourceViewKindOf(DrawingViewInfo v)
    {
        if (string.Equals(v.Type, "flat_pattern", StringComparison.OrdinalIgnoreCase))
        {
            return "flat_pattern";
        }

        // A null TypeRaw casts to a null enum and matches no arm. Raw types other than the five
        // listed also yield null.
        return ((swDrawingViewTypes_e?)v.TypeRaw) switch
        {
            swDrawingViewTypes_e.swDrawingSectionView => "section",
            swDrawingViewTypes_e.swDrawingDetailView => "detail",
            swDrawingViewTypes_e.swDrawingAuxiliaryView => "auxiliary",
            swDrawingViewTypes_e.swDrawingProjectedView => "projected",
            swDrawingViewTypes_e.swDrawingNamedView => "named",
            _ => null
        };
    }

    /// <summary>
    /// How a view's scale follows: "sheet" when it uses or equals the sheet scale, "parent" when it follows its
    /// parent view, "custom" for any other recorded scale, and null when no scale was recorded.
    /// </summary>
    private static string? ScaleModeOf(DrawingViewInfo v, double? sheetScale)
    {
        if (v.UseSheetScale == true)
        {
            return "sheet";
        }

        if (v.UsesParentScale == true)
        {
            return "parent";
        }

        // A view whose scale equals the sheet scale within 1e-9 reads as "sheet" even without the
        // use-sheet-scale flag. The explicit flags are checked first and win.
        if (v.Scale is double s && sheetScale is double sh && Math.Abs(s - sh) < 1e-9)
        {
            return "sheet";
        }

        return v.Scale is null ? null : "custom";
    }

    private static string? FirstLabel(DrawingViewInfo v)
    {
        if (v.SectionLabels?.Count > 0)
        {
            return v.SectionLabels[0];
        }

        if (v.DetailLabels?.Count > 0)
        {
            return v.DetailLabels[0];
        }

        return null;
    }

    private static void AssignRelativeTo(List<(DrawingViewInfo Info, ViewLayoutRule Rule)> pairs)
    {
        // Independents exclude the three dependent roles and any view without a normalized center.
        var independents = pairs
            .Where(p => p.Rule.Role is not ("section" or "detail" or "auxiliary") && p.Rule.NormalizedCenter is not null)
            .ToList();
        var labeled = pairs
            .Where(p => p.Rule.NormalizedCenter is not null &&
                        ((p.Info.SectionLabels?.Count ?? 0) > 0 || (p.Info.DetailLabels?.Count ?? 0) > 0))
            .ToList();

        if (independents.Count == 0 && labeled.Count == 0)
        {
            return;
        }

        foreach (var (_, rule) in pairs)
        {
            if (rule.NormalizedCenter is null)
            {
                continue;
            }

            ViewLayoutRule? owner = null;
            if (rule.Role is "section" or "detail" or "auxiliary")
            {
                // The owner of a section/detail/auxiliary view is the view whose section or detail labels carry
                // its label; the first matching view wins.
                owner = null;
                var myLabel = NormalizeLabel(rule.Label);
                if (myLabel is not null)
                {
                    // LabelsMatch lets a dependent labelled "A-A" match an owner label "A",
                    // because each dash-separated part is compared. When several views carry the
                    // label, the first in view order wins.
                    owner = labeled.FirstOrDefault(o => OwnerLabels(o.Info).Any(l => LabelsMatch(l, myLabel))).Rule;
                }

                // No matching label: fall back to the nearest labeled view, then to the nearest non-dependent view.
                owner ??= labeled
                    .Select(o => o.Rule)
                    .OrderBy(o => Dist2(o.NormalizedCenter!, rule.NormalizedCenter!))
                    .FirstOrDefault();

                // Views with no center can never be chosen as owners, and dependents without a
                // center are skipped above.
                owner ??= independents
                    .Select(d => d.Rule)
                    .OrderBy(d => Dist2(d.NormalizedCenter!, rule.NormalizedCenter!))
                    .FirstOrDefault();
            }

            if (owner?.NormalizedCenter is not null)
            {
                // The direction is measured from the owner to the dependent, so a section placed
                // under the front view reads "below front".
                rule.RelativeTo = Direction(owner.NormalizedCenter, rule.NormalizedCenter!) + " " + owner.Role;
            }
        }
    }

    /// <summary>The sanitized, non-blank column titles of the first table of a type.</summary>
    private static List<string> ColumnTitlesOf(DrawingStructure? structure, string tableType) =>
        (FindTable(structure, tableType)?.ColumnTitles ?? [])
            .Select(SanitizeColumnTitle)
            .Where(title => title.Length > 0)
            .ToList();

    /// <summary>The table's recorded form, or null when there is no table or any column header is blank.</summary>
    private static TableForm? FormOf(DrawingTableInfo? table)
    {
        if (table is null)
        {
            return null;
        }

        var titles = table.ColumnTitles;
        // One blank header (after sanitizing) voids the whole form, so a partly recorded header is
        // never taken as the table's form.
        return titles.Any(title => SanitizeColumnTitle(title).Length == 0)
            ? null
            : TableForm.Recorded(table.Title, table.TitleVisible, table.ColumnTypes, titles.Count);
    }

    /// <summary>
    /// The bill of materials's depth, read from its item numbers: "indented" when any populated item number is
    /// hierarchical (such as 1.2); null when there is no item column or no hierarchical item number.
    /// </summary>
    private static string? BomDepthOf(DrawingTableInfo? bom)
    {
        if (bom is null)
        {
            return null;
        }

        // Non-letters are stripped before the prefix test, so "Item No." becomes "ITEMNO" and
        // "ITEM #" becomes "ITEM". The first column that starts with ITEM is taken.
        var item = bom.ColumnTitles
            .Select((title, index) => new { Title = SanitizeColumnTitle(title), Index = index })
            .Where(c => c.Title.Length > 0)
            .Select(c => new { Kind = Regex.Replace(c.Title.ToUpperInvariant(), "[^A-Z]", ""), c.Index })
            .FirstOrDefault(c => c.Kind.StartsWith("ITEM", StringComparison.Ordinal));
        if (item is null)
        {
            return null;
        }

        var values = (bom.Rows ?? [])
            .Where(row => row is not null && row.Count > item.Index)
            .Select(row => SanitizeColumnTitle(row[item.Index]))
            .Where(value => value.Length > 0)
            .ToList();
        if (values.Count == 0)
        {
            return null;
        }

        // One hierarchical item number is enough to call the table indented.
        return values.Any(value => Regex.IsMatch(value, @"^\d+(\.\d+)+$")) ? "indented" : null;
    }

    /// <summary>
    /// The header of a column: HTML markup removed and whitespace squeezed.
    /// </summary>
    public static string SanitizeColumnTitle(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return "";
        }

        // Every markup tag becomes a space; entities are left alone.
        var withoutMarkup = Regex.Replace(raw, @"<[^>]*>", " ");
        return Regex.Replace(withoutMarkup, @"\s+", " ").Trim();
    }

    /// <summary>
    /// The padding widens the box by 0.02 on every side. A box [0.6, 0, 0.9, 0.2] therefore accepts
    /// points from 0.58 to 0.92 across and from -0.02 to 0.22 up.
    /// </summary>
    private static bool InsideBbox(double nx, double ny, double[]? bbox) =>
        bbox is { Length: >= 4 } &&
        nx >= bbox[0] - TitleBlockPadding &&
        nx <= bbox[2] + TitleBlockPadding &&
        ny >= bbox[1] - TitleBlockPadding &&
        ny <= bbox[3] + TitleBlockPadding;

    private static void InferProjectedOrientations(List<(DrawingViewInfo Info, ViewLayoutRule Rule)> pairs)
    {
        var primary = pairs
            .Select(p => p.Rule)
            .FirstOrDefault(r => r.Role == "front" && r.NormalizedCenter is not null);

        if (primary is null)
        {
            var candidates = pairs
                .Select(p => p.Rule)
                .Where(r => r.Role == "named" && r.NormalizedCenter is not null)
                .ToList();
            // A lone named view stands in for a missing front view. With two or more named views
            // no primary is chosen, because none of them is preferred.
            if (candidates.Count == 1)
            {
                primary = candidates[0];
            }
        }

        if (primary is null)
        {
            return;
        }

        var assignedOrientations = new HashSet<string>(StringComparer.Ordinal);
        var ordered = pairs
            .Where(p => p.Rule.Role == "projected_view" && p.Rule.NormalizedCenter is not null)
            .OrderBy(p => Dist2(primary.NormalizedCenter!, p.Rule.NormalizedCenter!));

        foreach (var (_, rule) in ordered)
        {
            var direction = Direction(primary.NormalizedCenter!, rule.NormalizedCenter!);
            // Direction breaks ties toward horizontal and toward right, so a view straight over
            // the primary with equal offsets reads "right". Anything that is not right, left or
            // above falls to "bottom".
            var orientation = direction switch
            {
                "right_of" => "right",
                "left_of" => "left",
                "above" => "top",
                _ => "bottom"
            };

            // Projected views are visited nearest first, so the closest one claims each
            // orientation. A farther view that lands on an orientation already taken keeps the
            // role "projected_view" and gets no RelativeTo here.
            if (assignedOrientations.Add(orientation))
            {
                rule.Role = orientation;
                rule.RelativeTo ??= direction + " " + primary.Role;
            }
        }
    }

    private static IEnumerable<string> OwnerLabels(DrawingViewInfo info)
    {
        return (info.SectionLabels ?? []).Concat(info.DetailLabels ?? []);
    }

    private static string? NormalizeLabel(string? label)
    {
        if (string.IsNullOrWhiteSpace(label))
        {
            return null;
        }

        var normalized = Regex.Replace(label, @"\s+", "").ToUpperInvariant();
        return normalized.Length > 0 ? normalized : null;
    }

    internal static bool LabelsMatch(string ownerLabel, string dependentLabel)
    {
        var owner = NormalizeLabel(ownerLabel);
        var dependent = NormalizeLabel(dependentLabel);
        if (owner is null || dependent is null)
        {
            return false;
        }

        if (owner == dependent)
        {
            return true;
        }

        // The label is split on dashes and empty parts are dropped. "B-B" gives {"B","B"} and "-C"
        // gives {"C"}, so an owner label must equal a whole part, not a prefix.
        return dependent
            .Split('-', StringSplitOptions.RemoveEmptyEntries)
            .Any(part => part == owner);
    }

    private static double Median(IEnumerable<double> values)
    {
        var sorted = values.OrderBy(v => v).ToList();
        var mid = sorted.Count / 2;
        // With an even count the two middle values are averaged, so 0.2, 0.4, 0.6 and 0.8 give
        // 0.5. Here it is only reached with at least SmallestTitleBlockCluster values.
        return sorted.Count % 2 != 1 ? (sorted[mid - 1] + sorted[mid]) / 2 : sorted[mid];
    }

    private static double Dist2(double[] a, double[] b)
    {
        var dx = a[0] - b[0];
        var dy = a[1] - b[1];
        return dx * dx + dy * dy;
    }

    private static string Direction(double[] from, double[] to)
    {
        var dx = to[0] - from[0];
        var dy = to[1] - from[1];
        return Math.Abs(dx) >= Math.Abs(dy)
            ? dx >= 0 ? "right_of" : "left_of"
            : dy >= 0 ? "above" : "below";
    }

    /// <summary>First table whose type contains the given type name.</summary>
    private static DrawingTableInfo? FindTable(DrawingStructure? structure, string tableType) =>
        (structure?.Tables ?? []).FirstOrDefault(t => (t.Type ?? "").IndexOf(tableType, StringComparison.OrdinalIgnoreCase) >= 0);

    /// <summary>Zone of the first table of a type that actually carries a position.</summary>
    private static ZoneRef? ZoneFromTable(
        DrawingStructure? structure, string tableType, double w, double h, bool canNormalize)
    {
        // Only tables that carry a position are eligible here. FindTable, used for columns and
        // form, takes the first table of the type whether it has a position or not.
        var t = (structure?.Tables ?? []).FirstOrDefault(table =>
            (table.Type ?? "").IndexOf(tableType, StringComparison.OrdinalIgnoreCase) >= 0 && table.Position is not null);

        if (t?.Position is not { Length: >= 2 } position)
        {
            return null;
        }

        // When the sheet can't be normalized, a ZoneRef is still returned, with an empty Zone and
        // a null position. MergeZone later skips it because of the empty zone.
        double[]? norm = canNormalize ? [position[0] / w, position[1] / h] : null;

        // The table's box, where the source carried one, decides the zone by its anchor corner; otherwise the
        // position does.
        double[]? normBox = canNormalize && t.Box is { Length: >= 4 } box
            ? [box[0] / w, box[1] / h, box[2] / w, box[3] / h]
            : null;

        return new ZoneRef
        {
            Zone = normBox is not null ? TableZoneOf(normBox) : norm is not null ? ZoneOf(norm[0], norm[1]) : "",
            NormalizedPosition = norm,
            Anchored = t.Anchored,
            AnchorType = t.AnchorType,
            SourceCount = 1,
            Confidence = 0.8
        };
    }

    private static List<PlacedText> Normalized(IReadOnlyList<AnnotationPlacement>? placements, double w, double h)
    {
        return (placements ?? [])
            .Where(n => n.Position is { Length: >= 2 })
            .Select(n => new PlacedText(n.Text, n.Position![0] / w, n.Position![1] / h, n.FormatOwned))
            .ToList();
    }

    /// <summary>True for texts that start with, or (when short) contain, a title-block field word.</summary>
    private static bool LooksLikeTitleBlockField(string? text)
    {
        var t = Regex.Replace(text ?? "", @"\s+", " ").Trim().ToUpperInvariant();
        // Texts over 120 characters never count as title-block fields. A field word anywhere
        // inside the text only counts when the text is 40 characters or shorter; longer texts must
        // start with the word.
        if (t.Length == 0 || t.Length > 120)
        {
            return false;
        }

        foreach (var word in TitleBlockVocabulary)
        {
            if (t.StartsWith(word, StringComparison.Ordinal))
            {
                return true;
            }

            if (t.Length <= 40 && t.Contains(word))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A one- or two-character label (a letter or digit, or two digits) near the sheet edge: the zone markers
    /// printed along the sheet border.
    /// </summary>
    private static bool IsZoneBorderLabel(string text, double nx, double ny)
    {
        var t = (text ?? "").Trim();
        if (t.Length == 0 || t.Length > 2)
        {
            return false;
        }

        // A single letter or digit qualifies, such as "B" or "7", and so do two digits, such as
        // "12". "A1" or "AB" does not.
        if (!(t.Length == 1 ? char.IsLetterOrDigit(t[0]) : t.All(char.IsDigit)))
        {
            return false;
        }

        // "Near the edge" means within 0.05 of any sheet side in normalized coordinates.
        return nx < SheetNearEdge + BorderMargin ||
               nx > SheetFarEdge - BorderMargin ||
               ny < SheetNearEdge + BorderMargin ||
               ny > SheetFarEdge - BorderMargin;
    }

    /// <summary>Sheet-format content: what the format says it owns, else border labels and title-block fields.</summary>
    private static bool IsSheetFormatContent(PlacedText note) =>
        note.FormatOwned ?? (IsZoneBorderLabel(note.Text, note.X, note.Y) || LooksLikeTitleBlockField(note.Text));

    private static TitleBlockCluster? TitleBlockRegion(DrawingStructure? structure, double w, double h) =>
        TitleBlockRegionOf(Normalized(structure!.NotePlacements, w, h));

    /// <summary>The title block's zone and extent, from the texts that read like title-block fields.</summary>
    public static TitleBlockCluster? TitleBlockRegionOf(IEnumerable<PlacedText> placements)
    {
        var cluster = placements
            .Where(p => LooksLikeTitleBlockField(p.Text))
            .ToList();
        if (cluster.Count < SmallestTitleBlockCluster)
        {
            return null;
        }

        // Texts far from the cluster's median are dropped before the extent is measured.
        var mx = Median(cluster.Select(m => m.X));
        var my = Median(cluster.Select(m => m.Y));
        cluster = cluster
            .Where(m => Math.Abs(m.X - mx) <= TitleBlockOutlierRadius &&
                        Math.Abs(m.Y - my) <= TitleBlockOutlierRadius)
            .ToList();
        // The count is checked again because dropping outliers can leave fewer than three texts.
        // In that case nothing is called the title block.
        if (cluster.Count < SmallestTitleBlockCluster)
        {
            return null;
        }

        var xs = cluster.Select(m => m.X).ToList();
        var ys = cluster.Select(m => m.Y).ToList();

        return new TitleBlockCluster
        {
            Zone = new ZoneRef
            {
                Zone = ZoneOf(xs.Average(), ys.Average()),
                NormalizedPosition = [Math.Round(xs.Average(), 3), Math.Round(ys.Average(), 3)],
                SourceCount = 1,
                Confidence = 0.8
            },
            Bbox = [xs.Min(), ys.Min(), xs.Max(), ys.Max()]
        };
    }

    /// <summary>The block's own core extent, beside the zone it resolved to — both derive from the same cluster.</summary>
    public sealed class TitleBlockCluster
    {
        public ZoneRef Zone { get; init; } = new();

        public double[] Bbox { get; init; } = [];
    }

    /// <summary>A placed text in normalized sheet coordinates.</summary>
    public readonly record struct PlacedText(
        string Text,
        double X,
        double Y,
        // true/false when the sheet format says whether it owns the text, null when unknown.
        bool? FormatOwned = null);

    private static ZoneRef? ZoneFromNotes(
        DrawingStructure? structure, double w, double h, bool canNormalize, double[]? titleBlockBbox)
    {
        if (!canNormalize)
        {
            return null;
        }

        return NotesBlockZoneOf(Normalized(structure!.NotePlacements, w, h), titleBlockBbox);
    }

    /// <summary>
    /// The notes block's zone: the zone holding the most general notes, positioned at their average and with
    /// confidence the share of general notes that fall in it.
    /// </summary>
    public static ZoneRef? NotesBlockZoneOf(IEnumerable<PlacedText> placements, double[]? titleBlockBbox)
    {
        var pts = GeneralNotePlacements(placements, titleBlockBbox);
        if (pts.Count == 0)
        {
            return null;
        }

        // GroupBy keeps first-seen order and OrderByDescending is stable, so when zones tie on
        // count the zone of the earliest note wins. The same holds for the other dominant-zone
        // picks in this file.
        var dominant = pts.GroupBy(n => ZoneOf(n.X, n.Y)).OrderByDescending(g => g.Count()).First();
        return new ZoneRef
        {
            Zone = dominant.Key,
            NormalizedPosition = [Math.Round(dominant.Average(n => n.X), 3), Math.Round(dominant.Average(n => n.Y), 3)],
            SourceCount = 1,
            Confidence = Math.Round((double)dominant.Count() / pts.Count, 2)
        };
    }

    /// <summary>Every placed note but sheet-format content and the title block's own cell members.</summary>
    private static List<PlacedText> GeneralNotePlacements(IEnumerable<PlacedText> placements, double[]? titleBlockBbox) =>
        placements.Where(n => !IsSheetFormatContent(n))
            .Where(n => !InsideBbox(n.X, n.Y, titleBlockBbox)).ToList();

    /// <summary>
    /// Anchor-only annotations (notes placed without leader) grouped by normalized text key, with dominant zone.
    /// </summary>
    private static List<NoteAnchorRule> BuildNoteAnchors(
        DrawingStructure? structure,
        double w,
        double h,
        bool canNormalize,
        double[]? titleBlockBbox,
        string? notesBlockZone)
    {
        if (!canNormalize)
        {
            return [];
        }

        return (structure!.NotePlacements ?? [])
            .Where(n => n.Position is { Length: >= 2 })
            // Sheet-format content (border labels, title-block fields) is not a note anchor.
            .Where(n => !IsSheetFormatContent(new PlacedText(n.Text, n.Position![0] / w, n.Position![1] / h, n.FormatOwned)))
            .Where(n => !string.IsNullOrWhiteSpace(n.Text))
            .GroupBy(n => NoteTextKey(n.Text), StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                // Raw positions are averaged first and then normalized. Because every member
                // shares w and h, this equals averaging the normalized values.
                var ax = g.Average(n => n.Position![0]) / w;
                var ay = g.Average(n => n.Position![1]) / h;
                var zone = ZoneOf(ax, ay);
                return new NoteAnchorRule
                {
                    TextKey = g.Key,
                    Zone = zone,
                    NormalizedPosition = [Math.Round(ax, 3), Math.Round(ay, 3)],
                    Route = RouteOf(ax, ay, zone, titleBlockBbox, notesBlockZone, g.Key),
                    Color = g.Select(n => n.Color).FirstOrDefault(c => c is not null),
                    SourceCount = 1,
                    Confidence = 0.8
                };
            })
            .ToList();
    }

    private static string RouteOf(double nx, double ny, string zone, double[]? titleBlockBbox, string? notesBlockZone, string textKey)
    {
        if (InsideBbox(nx, ny, titleBlockBbox))
        {
            return "titleblock_cell";
        }

        // Title-block cell content in the lower band of the sheet goes to the title block too.
        if (ny <= TitleBlockBandTop && NoteClassifier.IsTitleBlockCellContent(textKey))
        {
            return "titleblock_cell";
        }

        if (!string.IsNullOrEmpty(notesBlockZone) &&
            string.Equals(zone, notesBlockZone, StringComparison.OrdinalIgnoreCase))
        {
            return "notes_block";
        }

        return "global_note";
    }

    public static string NoteTextKey(string? text) => Regex.Replace(text ?? "", @"\s+", " ").Trim();

    private static string DensityToken(double avgPerView) =>
        // sparse (<=3), medium (<=8), dense above.
        avgPerView <= 3 ? "sparse" : avgPerView <= 8 ? "medium" : "dense";

    /// <summary>The zone of the corner a table is anchored to, from its normalized four-corner box.</summary>
    public static string TableZoneOf(double[] normalizedBox)
    {
        // The anchor corner is chosen from the box's midpoint and then mapped to a corner
        // coordinate of 0 or 1. A box centred at (0.85, 0.1) lands in "bottom_right" whatever its
        // actual size is.
        var corner = Ddm.TableAnchorCorner.Holding([(normalizedBox[0] + normalizedBox[2]) / 2, (normalizedBox[1] + normalizedBox[3]) / 2]);
        return ZoneOf(corner.Right ? 1 : 0, corner.Top ? 1 : 0);
    }

    public static string ZoneOf(double nx, double ny)
    {
        // The sheet is split into even thirds on each axis, with each boundary belonging to the
        // higher band. For example, (0.333…, 0.7) gives "top_center" and (0.9, 0.2) gives
        // "bottom_right". Inputs outside 0..1 still fall into an edge band.
        var h = nx < 1.0 / 3 ? "left" : nx < 2.0 / 3 ? "center" : "right";
        var v = ny < 1.0 / 3 ? "bottom" : ny < 2.0 / 3 ? "middle" : "top";
        return v + "_" + h;
    }

    /// <summary>Merges several observed drawing-structure policies into one drawing-format profile with richer variability.</summary>
    public static LayoutPolicy? Merge(IEnumerable<LayoutPolicy?> policies)
    {
        // Null policies are dropped.
        var list = (policies ?? []).Where(p => p is not null).Select(p => p!).ToList();
        if (list.Count == 0)
        {
            return null;
        }

        var n = list.Count;
        var merged = new LayoutPolicy
        {
            SheetSizeClass = MajorityString(list.Select(p => p.SheetSizeClass)),
            Orientation = MajorityString(list.Select(p => p.Orientation)),
            TemplateName = MajorityString(list.Select(p => p.TemplateName)),
            IsoCorner = MajorityString(list.Select(p => p.IsoCorner)),
            RevisionTableColumns = MajorityList(list.Select(p => p.RevisionTableColumns)),
            // A form holds only if EVERY source agrees on it.
            RevisionTableForm = FormAllShare(list, p => p.RevisionTableForm, p => p.RevisionTableColumns),
            BomTableColumns = MajorityList(list.Select(p => p.BomTableColumns)),
            BomTableForm = FormAllShare(list, p => p.BomTableForm, p => p.BomTableColumns),
            BomTableType = MajorityString(list.Select(p => p.BomTableType)),
            SourceCount = n
        };

        merged.TitleBlock = MergeZone(list.Select(p => p.TitleBlock), n);
        merged.RevisionTable = MergeZone(list.Select(p => p.RevisionTable), n);
        merged.NotesBlock = MergeZone(list.Select(p => p.NotesBlock), n);
        merged.BomTable = MergeZone(list.Select(p => p.BomTable), n);
        merged.NoteAnchors = MergeNoteAnchors(list, n);
        merged.Views = MergeViews(list, n);

        var densities = list.Where(p => p.AvgDimensionsPerView is not null).Select(p => p.AvgDimensionsPerView!.Value).ToList();
        if (densities.Count > 0)
        {
            merged.AvgDimensionsPerView = Math.Round(densities.Average(), 2);
            // sparse / medium / dense.
            merged.DimensionDensity = DensityToken(densities.Average());
        }

        // Confidence and variability follow how often the merged zones recurred across the sources.
        var zoneFrequencies = new[] { merged.TitleBlock, merged.RevisionTable, merged.NotesBlock }
            .Where(z => z is not null).Select(z => (double)z!.SourceCount / n).ToList();
        // When no tracked zone is present, the frequency defaults to 0.5. That gives confidence
        // 0.5 and the variability "Variable", unless there is only one source.
        var frequency = zoneFrequencies.Count > 0 ? zoneFrequencies.Average() : 0.5;

        merged.Confidence = Math.Round(frequency, 2);
        // "Fixed" needs every tracked zone to have recurred in all sources. For example,
        // frequencies 1, 1 and 0.5 average about 0.83, which gives "Variable".
        merged.Variability = n <= 1
            ? nameof(PatternVariability.Unknown)
            : frequency >= 0.999
                ? nameof(PatternVariability.Fixed)
                : frequency >= 0.5 ? nameof(PatternVariability.Variable) : nameof(PatternVariability.Unknown);

        return merged;
    }

    /// <summary>The form only when every source carries the same form and columns.</summary>
    private static TableForm? FormAllShare(
        IReadOnlyList<LayoutPolicy> policies,
        Func<LayoutPolicy, TableForm?> formOf,
        Func<LayoutPolicy, List<string>> columnsOf)
    {
        // Merge only calls this with a non-empty list. The first policy's form and columns are the
        // reference every other policy must match exactly, case included.
        var first = policies[0];
        var form = formOf(first);
        if (form is null)
        {
            return null;
        }

        return policies.All(policy =>
        {
            var other = formOf(policy);
            return other is not null &&
                   string.Equals(other.Title, form.Title, StringComparison.Ordinal) &&
                   other.ColumnKinds.SequenceEqual(form.ColumnKinds, StringComparer.Ordinal) &&
                   columnsOf(policy).SequenceEqual(columnsOf(first), StringComparer.Ordinal);
        })
            ? form
            : null;
    }

    private static ZoneRef? MergeZone(IEnumerable<ZoneRef?> zones, int refCount)
    {
        var known = zones.Where(z => z is not null && !string.IsNullOrEmpty(z.Zone)).Select(z => z!).ToList();
        if (known.Count == 0)
        {
            return null;
        }

        var dominant = known.GroupBy(z => z.Zone).OrderByDescending(g => g.Count()).First();
        var members = dominant.ToList();

        return new ZoneRef
        {
            Zone = dominant.Key,
            NormalizedPosition = AveragePosition(members.Select(m => m.NormalizedPosition)),
            Anchored = MajorityBool(members.Select(m => m.Anchored)),
            AnchorType = MajorityString(members.Select(m => m.AnchorType)),
            NormalizedBbox = UnionBbox(members.Select(m => m.NormalizedBbox)),
            SourceCount = members.Count,
            Confidence = Math.Round((double)members.Count / Math.Max(1, refCount), 2)
        };
    }

    /// <summary>Union of the normalized boxes, rounded to three places.</summary>
    private static double[]? UnionBbox(IEnumerable<double[]?> bboxes)
    {
        var usable = bboxes.Where(b => b is { Length: >= 4 }).Select(b => b!).ToList();
        if (usable.Count == 0)
        {
            return null;
        }

        return
        [
            Math.Round(usable.Min(b => b[0]), 3),
            Math.Round(usable.Min(b => b[1]), 3),
            Math.Round(usable.Max(b => b[2]), 3),
            Math.Round(usable.Max(b => b[3]), 3)
        ];
    }

    private static List<NoteAnchorRule> MergeNoteAnchors(List<LayoutPolicy> list, int refCount)
    {
        return list
            .SelectMany(p => p.NoteAnchors ?? [])
            .Where(a => !string.IsNullOrWhiteSpace(a.TextKey))
            .GroupBy(a => a.TextKey, StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                var all = g.ToList();
                var dominantZone = all.Where(m => !string.IsNullOrEmpty(m.Zone))
                    .GroupBy(m => m.Zone).OrderByDescending(z => z.Count()).FirstOrDefault();
                return new NoteAnchorRule
                {
                    TextKey = all.First().TextKey,
                    Zone = dominantZone?.Key ?? "",
                    NormalizedPosition = AveragePosition(all.Select(m => m.NormalizedPosition)),
                    Route = MajorityString(all.Select(m => m.Route)),
                    Color = all.Select(m => m.Color).FirstOrDefault(c => c is not null),
                    SourceCount = all.Count,
                    Confidence = Math.Round((double)all.Count / Math.Max(1, refCount), 2)
                };
            })
            .ToList();
    }

    private static List<ViewLayoutRule> MergeViews(List<LayoutPolicy> list, int refCount)
    {
        var byRole = list
            .SelectMany(p => p.Views ?? [])
            .Where(v => !string.IsNullOrEmpty(v.Role))
            .GroupBy(v => v.Role);

        var results = new List<ViewLayoutRule>();
        foreach (var group in byRole)
        {
            var all = group.ToList();
            var dominantZone = all.Where(m => !string.IsNullOrEmpty(m.Zone))
                .GroupBy(m => m.Zone).OrderByDescending(z => z.Count()).FirstOrDefault();
            var inDominantZone = dominantZone is null
                ? 0
                : list.Count(p => (p.Views ?? []).Any(v => v.Role == group.Key && v.Zone == dominantZone.Key));

            results.Add(new ViewLayoutRule
            {
                Role = group.Key,
                Zone = dominantZone?.Key ?? "",
                NormalizedCenter = AveragePosition(all.Select(m => m.NormalizedCenter)),
                RelativeTo = MajorityString(all.Select(m => m.RelativeTo)),
                Label = MajorityString(all.Select(m => m.Label)),
                OrientationName = MajorityString(all.Select(m => m.OrientationName)),
                Exploded = MajorityBool(all.Select(m => (bool?)(m.Exploded == true))) == true ? true : null,
                SourceViewKind = MajorityString(all.Select(m => m.SourceViewKind)),
                ReferencedConfiguration = MajorityString(all.Select(m => m.ReferencedConfiguration)),
                DisplayMode = MajorityString(all.Select(m => m.DisplayMode)),
                EdgesInShadedMode = MajorityBool(all.Select(m => m.EdgesInShadedMode)),
                ScaleMode = MajorityString(all.Select(m => m.ScaleMode)),
                ScaleDecimal = AverageNullable(all.Select(m => m.ScaleDecimal)),
                SourceCount = all.Count,
                Confidence = Math.Round((double)Math.Max(1, inDominantZone) / Math.Max(1, refCount), 2),
                Variability = refCount <= 1
                    ? nameof(PatternVariability.Unknown)
                    : inDominantZone >= refCount
                        ? nameof(PatternVariability.Fixed)
                        : inDominantZone >= 1
                            ? nameof(PatternVariability.Variable)
                            : nameof(PatternVariability.Unknown)
            });
        }

        return results;
    }

    private static double[]? AveragePosition(IEnumerable<double[]?> positions)
    {
        var valid = positions.Where(p => p is { Length: >= 2 }).Select(p => p!).ToList();
        return valid.Count == 0
            ? null
            : [Math.Round(valid.Average(p => p[0]), 3), Math.Round(valid.Average(p => p[1]), 3)];
    }

    private static string? MajorityString(IEnumerable<string?> values) =>
        values.Where(v => !string.IsNullOrWhiteSpace(v))
            .GroupBy(v => v, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count())
            .FirstOrDefault()?.Key;

    private static List<string> MajorityList(IEnumerable<List<string>?> values) =>
        values.Where(v => v is { Count: > 0 })
            .GroupBy(v => string.Join("\x01", v!), StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count())
            .FirstOrDefault()?.First()?.ToList() ?? [];

    private static bool? MajorityBool(IEnumerable<bool?> values)
    {
        var list = values.Where(v => v.HasValue).Select(v => v!.Value).ToList();
        // Ties go to true, so one true out of two values gives true.
        return list.Count == 0 ? null : list.Count(v => v) * 2 >= list.Count;
    }

    private static double? AverageNullable(IEnumerable<double?> values)
    {
        var list = values.Where(v => v.HasValue).Select(v => v!.Value).ToList();
        // Rounding uses four places here, where positions use three, so scales such as 0.0625 keep
        // their value.
        return list.Count == 0 ? null : Math.Round(list.Average(), 4);
    }
}
