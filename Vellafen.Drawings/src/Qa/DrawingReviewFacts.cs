/*
 * Turns an already-read sheet snapshot, an optional structural read and an optional model summary
 * into one JSON record of a single sheet, with no further reading of the drawing. Build is the
 * only entry point. It hands each section to a private builder, and these builders cap list
 * lengths, squeeze text onto one shortened line, round coordinates and convert the sheet size from
 * metres to millimetres. Whether the structure argument is null decides several things at once:
 * tolerance and datum lists become null, structure-only counts are left out, and a read-gap
 * sentence is added. ToJson leaves out null properties, so an unread section vanishes from the
 * output instead of showing up empty.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Qa;

/// <summary>
/// The whole review of one sheet as evidence, handed to the review pass as a single block of text
/// and to the agent as the one `drawing_facts` snapshot it checks against. Everything here is FACT —
/// what the drawing displays and what the model carries — evidence to check, never findings.
///
/// Everything here comes out of the same structural read the checks run on.
/// </summary>
public sealed class DrawingReviewFacts
{
    /// <summary>
    /// Build applies these caps with Take, so items past a cap are dropped without notice. Counts
    /// still carries the full totals from the snapshot and structure, so a reader can compare a
    /// sampled list against its real size. Title block fields and tables have no cap.
    /// </summary>
    public const int MaxNotes = 40;
    public const int MaxDimensionSamples = 40;
    public const int MaxViews = 24;
    public const int MaxGeometricTolerances = 24;
    public const int MaxDatums = 24;

    /// <summary>
    /// Character limits passed to Shorten. Text longer than its limit keeps the first N characters
    /// and gains one ellipsis character, so the stored value is at most N+1 characters long.
    /// </summary>
    private const int TitleBlockValueChars = 80;
    private const int NoteTextChars = 160;
    private const int DimensionTextChars = 60;
    // Feature control frames run longer than a dimension's text.
    private const int GeometricToleranceTextChars = 80;
    /// <summary>
    /// Decimal places for Math.Round. PositionDigits is also used for dimension values in
    /// millimetres and for view outlines, not only for positions.
    /// </summary>
    private const int PositionDigits = 3;   // millimetres
    private const int SheetSizeDigits = 1;  // millimetres
    private const int MassDigits = 4;       // kilograms
    /// <summary>
    /// The snapshot gives sheet size in metres and BuildSheet multiplies before rounding, so 0.2971
    /// m becomes 297.1 mm at one digit.
    /// </summary>
    private const double MetresToMillimetres = 1000d;
    /// <summary>
    /// FrameText joins a frame's parts with a space and its datum labels with a pipe. Tolerance
    /// "0.1", modifier "M" and datums A then B give "0.1 M A|B".
    /// </summary>
    private const string FramePartSeparator = " ";
    private const string FrameDatumSeparator = "|";

    // ---- The sheet ------------------------------------------------------------------------
    [JsonPropertyName("file")]
    public string File { get; init; } = "";
    /// <summary>
    /// Starts as an empty sheet, so the "sheet" property is always written even before Build fills
    /// it.
    /// </summary>
    [JsonPropertyName("sheet")]
    public DrawingReviewSheetFacts Sheet { get; init; } = new();

    /// <summary>Per-type counts (<c>views</c>, <c>dimensions</c>, <c>notes</c>, <c>balloons</c>, <c>tables</c>) over the whole sheet.</summary>
    [JsonPropertyName("counts")]
    public Dictionary<string, int> Counts { get; init; } = new();

    // ---- What it is: the model -------------------------------------------------------------
    [JsonPropertyName("subject")]
    public DrawingReviewSubjectFacts? Subject { get; init; }

    // ---- What is on this sheet -------------------------------------------------------------
    [JsonPropertyName("views")]
    public List<DrawingReviewViewFacts> Views { get; init; } = new();

    /// <summary>
    /// Only notes with non-blank text are kept, and then only the first MaxNotes of those, in
    /// snapshot order. Counts["notes"] still counts every note, blank ones included.
    /// </summary>
    [JsonPropertyName("notes")]
    public List<DrawingReviewNoteFacts> Notes { get; init; } = new();

    /// <summary>
    /// A sample: the first MaxDimensionSamples dimensions in snapshot order. Each view's
    /// DimensionCount is computed from all dimensions, not from this sample.
    /// </summary>
    [JsonPropertyName("dimensions")]
    public List<DrawingReviewDimensionFacts> Dimensions { get; init; } = new();

    /// <summary>Geometric tolerances on THIS sheet. Null when this path did not read them, so their
    /// absence is unknown rather than none.</summary>
    [JsonPropertyName("geometricTolerances")]
    public List<DrawingReviewGeometricToleranceFacts>? GeometricTolerances { get; init; }

    /// <summary>Datum tags on THIS sheet. Null when unread — never an empty list where one of these is
    /// absent.</summary>
    [JsonPropertyName("datums")]
    public List<DrawingReviewDatumFacts>? Datums { get; init; }

    /// <summary>True when the sheet's tolerance and GD&amp;T reads ran. The only thing that
    /// distinguishes empty lists meaning "none" from "not read".</summary>
    [JsonPropertyName("toleranceAndSymbolDataRead")]
    public bool ToleranceAndSymbolDataRead { get; init; }

    /// <summary>
    /// Every title block field with a non-blank name, uncapped. Fields whose names are blank are
    /// dropped.
    /// </summary>
    [JsonPropertyName("titleBlock")]
    public List<DrawingReviewTitleBlockFacts> TitleBlock { get; init; } = new();

    /// <summary>
    /// Every table in the snapshot, uncapped, reduced to type, size and whether it is anchored.
    /// </summary>
    [JsonPropertyName("tables")]
    public List<DrawingReviewTableFacts> Tables { get; init; } = new();

    /// <summary>
    /// The ways the structural read was incomplete, named, so that an empty list does not read as
    /// evidence of absence.
    /// </summary>
    [JsonPropertyName("readGaps")]
    public List<string> ReadGaps { get; init; } = new();

    /// <summary>
    /// WhenWritingNull removes null properties, so an absent Subject, or GeometricTolerances and
    /// Datums left null, do not appear in the JSON at all. Empty lists are still written as []. The
    /// non-nullable ToleranceAndSymbolDataRead flag is always written.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false
    };

    /// <summary>
    /// Compact single-line JSON, because WriteIndented is false.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>
    /// Build the facts from the same snapshot the checks run on. Pure over its inputs: the snapshot,
    /// the structure and the model context are already read, so this does no SolidWorks I/O at all.
    /// </summary>
    public static DrawingReviewFacts Build(
        string drawingPath,
        DrawingLayoutSnapshot snapshot,
        DrawingStructure? structure,
        ModelContextSummary? model)
    {
        // Only the snapshot is required. A null structure or model is expected and handled by each
        // builder.
        ArgumentNullException.ThrowIfNull(snapshot);
        // Counts dimensions per owner view across the whole snapshot, before the sample cap, using
        // case-insensitive keys. Dimensions with no owner view are grouped under "", which
        // BuildView only matches if a view is named "". So 50 dimensions owned by "View1" give
        // that view a count of 50, even though only 40 dimensions are sampled.
        var dimensionsByView = snapshot.Dimensions
            .GroupBy(d => d.OwnerView ?? "", StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
        // Built once and shared by every BuildDimension call. It is empty when structure is null,
        // so no dimension then gets tolerance data.
        var placements = IndexPlacements(structure);

        // Each section builder reads only its inputs and returns a new object, so the order of
        // these assignments does not change the result.
        return new DrawingReviewFacts
        {
            File = DrawingChatSummary.FileLabel(drawingPath),
            Subject = BuildSubject(model, snapshot),
            Sheet = BuildSheet(snapshot, structure),
            Counts = BuildCounts(snapshot, structure),
            Views = snapshot.Views.Take(MaxViews).Select(v => BuildView(v, dimensionsByView)).ToList(),
            Notes = snapshot.Notes.Where(n => !string.IsNullOrWhiteSpace(n.Text)).Take(MaxNotes).Select(BuildNote).ToList(),
            Dimensions = snapshot.Dimensions.Take(MaxDimensionSamples).Select(d => BuildDimension(d, placements)).ToList(),
            GeometricTolerances = structure == null
                ? null
                : structure.GeometricTolerances.Take(MaxGeometricTolerances).Select(BuildGeometricTolerance).ToList(),
            Datums = structure == null
                ? null
                : structure.DatumTags.Take(MaxDatums).Select(BuildDatum).ToList(),
            ToleranceAndSymbolDataRead = structure != null,
            TitleBlock = snapshot.TitleBlock
                .Where(f => !string.IsNullOrWhiteSpace(f.Name))
                .Select(f => new DrawingReviewTitleBlockFacts
                {
                    Field = f.Name,
                    Value = Shorten(f.Value, TitleBlockValueChars),
                    Displayed = f.VisiblyResolved
                })
                .ToList(),
            Tables = snapshot.Tables.Select(t => new DrawingReviewTableFacts
            {
                Type = t.Type,
                Rows = t.RowCount,
                Columns = t.ColumnCount,
                Anchored = t.Anchored
            }).ToList(),
            ReadGaps = BuildReadGaps(snapshot, structure),
        };
    }

    /// <summary>
    /// Returns null when there is no model summary, which removes "subject" from the JSON entirely.
    /// </summary>
    private static DrawingReviewSubjectFacts? BuildSubject(ModelContextSummary? model, DrawingLayoutSnapshot snapshot)
    {
        if (model == null)
        {
            return null;
        }

        // Mass is rounded to four places (1.23456 kg becomes 1.2346). A blank part-type guess or
        // geometry digest becomes null and is left out of the JSON. Expects flattens each
        // expectation from PerModelClass to its id, count and requirement, and the
        // sheet-metal-blank answer for this snapshot is passed in alongside the model.
        return new DrawingReviewSubjectFacts
        {
            File = model.File,
            DocType = model.DocType,
            Material = model.Material,
            BoundingBoxMm = model.BoundingBoxSaidMm,
            LinearUnit = model.LinearUnit,
            IsSheetMetal = model.IsSheetMetal,
            HasFlatPattern = model.HasFlatPattern,
            HasInternalFeatures = model.HasInternalFeatures,
            FeatureCount = model.FeatureCount,
            PartTypeGuess = NullIfBlank(model.PartTypeGuess),
            MassKg = Round(model.MassKg, MassDigits),
            Candidates = BuildCandidates(model.DimensionCandidates),
            // The profile guard lives in SheetMetalBlank alone — this call site states the
            // model's own facts and nothing of the profile's rule.
            Expects = DimensionCoverageExpectation.PerModelClass(
                    model,
                    SheetMetalBlank.DefinesTheProfile(model.IsSheetMetal, snapshot))
                .Select(expectation => new DrawingReviewModelExpectationFacts
                {
                    Id = expectation.Id,
                    Count = expectation.Count,
                    Requirement = expectation.Requirement,
                })
                .ToList(),
            Geometry = NullIfBlank(model.GeometryDigest),
        };
    }

    /// <summary>
    /// A model without dimension candidates yields null, so "candidates" is left out rather than
    /// written as all zeros.
    /// </summary>
    private static DrawingReviewModelCandidateFacts? BuildCandidates(DimensionCandidates? candidates)
    {
        if (candidates == null)
        {
            return null;
        }
        return new DrawingReviewModelCandidateFacts
        {
            ModelDimensions = candidates.ModelDimensionCount,
            MarkedForDrawing = candidates.MarkedForDrawingCount,
            HoleCallouts = candidates.HoleCalloutCandidateCount,
            Toleranced = candidates.TolerancedDimensionCount,
            GeometricTolerances = candidates.GeometricToleranceCount,
            Datums = candidates.DatumCount,
            SurfaceFinishes = candidates.SurfaceFinishSymbolCount,
        };
    }

    /// <summary>
    /// Looks for the structural sheet whose name matches the snapshot's sheet, case-insensitively,
    /// and takes the first match. PaperSize stays null when there is no structure or no sheet name
    /// matches. Width, height, scale and format always come from the snapshot.
    /// </summary>
    private static DrawingReviewSheetFacts BuildSheet(DrawingLayoutSnapshot snapshot, DrawingStructure? structure)
    {
        var sheet = structure?.Sheets.FirstOrDefault(s =>
            string.Equals(s.Name, snapshot.Sheet.Name, StringComparison.OrdinalIgnoreCase));
        return new DrawingReviewSheetFacts
        {
            Name = snapshot.Sheet.Name,
            PaperSize = sheet?.PaperSize,
            WidthMm = Round(snapshot.Sheet.WidthMetres * MetresToMillimetres, SheetSizeDigits),
            HeightMm = Round(snapshot.Sheet.HeightMetres * MetresToMillimetres, SheetSizeDigits),
            Scale = snapshot.Sheet.ScaleDisplay,
            Format = snapshot.Sheet.FormatTemplateName,
            // The sheet's own projection where the path reads it; the structure's guess is the fallback.
            Projection = snapshot.Sheet.Projection ?? structure?.ProjectionGuess,
        };
    }

    /// <summary>
    /// Every count here is taken before any sample cap. sheetsInFile falls back to 1 without a
    /// structure because the snapshot describes one sheet. sheetFormatNotes counts only notes
    /// flagged exactly true, so notes whose flag is null are not counted. Center marks and lines
    /// are summed across all views.
    /// </summary>
    private static Dictionary<string, int> BuildCounts(DrawingLayoutSnapshot snapshot, DrawingStructure? structure)
    {
        var counts = new Dictionary<string, int>
        {
            ["sheetsInFile"] = structure?.Sheets.Count ?? 1,
            ["viewsOnSheet"] = snapshot.Views.Count,
            ["dimensions"] = snapshot.Dimensions.Count,
            ["notes"] = snapshot.Notes.Count,
            ["sheetFormatNotes"] = snapshot.Notes.Count(n => n.IsSheetFormatNote == true),
            ["balloons"] = snapshot.BalloonCount,
            ["tables"] = snapshot.Tables.Count,
            ["centerMarks"] = snapshot.Views.Sum(v => v.CenterMarkCount),
            ["centerLines"] = snapshot.Views.Sum(v => v.CenterLineCount),
        };
        if (structure != null)
        {
            // Only where the read ran. An unread path leaves these ABSENT rather than zero:
            // a zero would say "none on the sheet" where the truth is "not counted".
            counts["geometricTolerances"] = structure.GeometricTolerances.Count;
            counts["datumTags"] = structure.DatumTags.Count;
            counts["datumTargets"] = structure.DatumTargets.Count;
            counts["surfaceFinishes"] = structure.SurfaceFinishes.Count;
            counts["weldSymbols"] = structure.WeldSymbols.Count;
        }
        return counts;
    }

    /// <summary>
    /// Copies the snapshot's diagnostics into a new list, so adding to it never changes the
    /// snapshot. Snapshot gaps always come first, followed by either the not-read sentence or the
    /// structure's own diagnostics, never both.
    /// </summary>
    private static List<string> BuildReadGaps(DrawingLayoutSnapshot snapshot, DrawingStructure? structure)
    {
        var gaps = new List<string>(snapshot.Diagnostics);
        if (structure == null)
        {
            gaps.Add(
                "geometric tolerances, datums, surface finishes and weld symbols were not read on this " +
                "path — this sheet may carry them, so their absence here is unknown rather than evidence " +
                "that the drawing has none");
        }
        else
        {
            gaps.AddRange(structure.Diagnostics);
        }
        return gaps;
    }

    /// <summary>
    /// DimensionCount comes from the per-view tally and is 0 for a view with no match.
    /// SectionLabels is null, and therefore left out, when the view has no section-line list. It is
    /// an empty list when lines exist but none has a non-blank label, and labels that are kept are
    /// trimmed.
    /// </summary>
    private static DrawingReviewViewFacts BuildView(
        ViewLayoutInfo view, IReadOnlyDictionary<string, int> dimensionsByView) => new()
        {
            Name = view.Name,
            Type = view.Type,
            Orientation = view.Orientation,
            Scale = view.ScaleDecimal,
            UsesSheetScale = view.UseSheetScale,
            DisplayMode = view.DisplayMode,
            Configuration = view.ReferencedConfiguration,
            RefModel = view.RefModel,
            Outline = Round(view.Outline, PositionDigits),
            DimensionCount = dimensionsByView.TryGetValue(view.Name, out var count) ? count : 0,
            CenterMarks = view.CenterMarkCount,
            CenterLines = view.CenterLineCount,
            SectionLabels = view.SectionLines?.Select(l => NullIfBlank(l.Label)).OfType<string>().ToList(),
        };

    /// <summary>
    /// Balloon maps false to null, so the JSON carries "balloon": true only on balloons and says
    /// nothing on other notes. Note text is cut to one line of at most 160 characters plus an
    /// ellipsis.
    /// </summary>
    private static DrawingReviewNoteFacts BuildNote(NoteLayoutInfo note) => new()
    {
        Id = note.NoteId,
        Text = Shorten(note.Text, NoteTextChars),
        OwnerView = note.OwnerView,
        SheetFormat = note.IsSheetFormatNote,
        Balloon = note.IsBalloon ? true : null,
        Position = Round(note.Position, PositionDigits)
    };

    /// <summary>
    /// Tolerance type, limits, fit, hole-callout and reference flags all come from the matched
    /// structural placement. When nothing matches, or the placement has no protocol, those fields
    /// stay null and are left out.
    /// </summary>
    private static DrawingReviewDimensionFacts BuildDimension(
        DimensionLayoutInfo dim,
        IReadOnlyDictionary<string, DimensionPlacement> placements)
    {
        var placement = FindPlacement(dim, placements);
        var protocol = placement?.Protocol;

        return new DrawingReviewDimensionFacts
        {
            Id = dim.DimensionId,
            Type = dim.Type,
            Text = Shorten(dim.Text, DimensionTextChars),
            ValueMm = Round(dim.ValueMm, PositionDigits),
            OwnerView = dim.OwnerView,
            Feature = dim.OwningFeature,
            ToleranceType = NullIfBlank(protocol?.ToleranceType),
            ToleranceMin = protocol?.ToleranceMin,
            ToleranceMax = protocol?.ToleranceMax,
            ToleranceFit = NullIfBlank(protocol?.ToleranceFit),
            HoleCallout = placement?.IsHoleCallout,
            Reference = placement?.IsReference
        };
    }

    // The structural read and the snapshot's dimensions do not share an index, so placements are
    // matched to dimensions by name first, then by owner view and displayed text.
    private static Dictionary<string, DimensionPlacement> IndexPlacements(DrawingStructure? structure)
    {
        // Each placement is stored under up to two keys, one by name and one by owner view plus
        // text. The "name:" and "text:" prefixes stop a name from colliding with a text key.
        // TryAdd keeps the first placement for a key, so a later placement with the same name or
        // the same view and text can only be found through its other key. Keys compare
        // case-insensitively.
        var index = new Dictionary<string, DimensionPlacement>(StringComparer.OrdinalIgnoreCase);
        // With no structural read the index stays empty, and FindPlacement then returns null for
        // every dimension.
        if (structure == null)
        {
            return index;
        }
        foreach (var placement in structure.DimensionPlacements)
        {
            var nameKey = NameKey(placement.Name);
            if (nameKey != null)
            {
                index.TryAdd(nameKey, placement);
            }
            var textKey = TextKey(placement.OwnerView, placement.Text);
            if (textKey != null)
            {
                index.TryAdd(textKey, placement);
            }
        }
        return index;
    }

    private static DimensionPlacement? FindPlacement(
        DimensionLayoutInfo dim, IReadOnlyDictionary<string, DimensionPlacement> placements)
    {
        // The name key is tried first, and the view-and-text key only when the name is blank or
        // not indexed. A dimension with a blank full name in view "View1" showing "25" is looked
        // up as "text:View1|25".
        var nameKey = NameKey(dim.FullName);
        if (nameKey != null && placements.TryGetValue(nameKey, out var found))
        {
            return found;
        }
        var textKey = TextKey(dim.OwnerView, dim.Text);
        return textKey != null && placements.TryGetValue(textKey, out var fallback) ? fallback : null;
    }

    /// <summary>
    /// A blank or whitespace name gives no key, so that dimension skips the name lookup. Otherwise
    /// the trimmed name is prefixed, so " D1 " and "D1" give the same key.
    /// </summary>
    private static string? NameKey(string? fullName)
    {
        var name = NullIfBlank(fullName);
        return name == null ? null : "name:" + name;
    }

    /// <summary>
    /// Text is trimmed but not shortened or cleaned of line breaks, so keys compare the full
    /// displayed text. A blank owner view leaves an empty segment, as in "text:|25", so a dimension
    /// without a view can only match a placement that also has none.
    /// </summary>
    private static string? TextKey(string? ownerView, string? text)
    {
        var shown = NullIfBlank(text);
        return shown == null ? null : "text:" + NullIfBlank(ownerView) + "|" + shown;
    }

    /// <summary>
    /// Frames that yield no text at all are dropped, so Frames can be shorter than the tolerance's
    /// frame list. Owner view and datum identifier are trimmed, or null when blank.
    /// </summary>
    private static DrawingReviewGeometricToleranceFacts BuildGeometricTolerance(GeometricToleranceInfo tolerance) => new()
    {
        OwnerView = NullIfBlank(tolerance.OwnerView),
        // One value per frame, its datum references joined in.
        Frames = tolerance.Frames.Select(FrameText).OfType<string>().ToList(),
        Text = Shorten(tolerance.Text, GeometricToleranceTextChars),
        DatumIdentifier = NullIfBlank(tolerance.DatumIdentifier),
        Attached = tolerance.Attached,
        Position = Round(tolerance.Position, PositionDigits)
    };

    /// <summary>
    /// One feature control frame as text: characteristic, tolerance and modifier, then its datum
    /// labels in order. Falls back to the frame's own text when none of those was read.
    /// </summary>
    private static string? FrameText(GeometricToleranceFrame frame)
    {
        // Collects the characteristic, tolerance and modifier in that fixed order, skipping any
        // that are blank.
        var parts = new List<string>();
        foreach (var part in new[] { frame.Characteristic, frame.Tolerance, frame.ToleranceModifier })
        {
            var text = NullIfBlank(part);
            if (text != null)
            {
                parts.Add(text);
            }
        }
        // Datum references are sorted by their Order value. OrderBy is stable, so equal orders
        // keep their read order, and blank labels are dropped. Labels B (order 2) and A (order 1)
        // become "A|B".
        var datums = frame.Datums.OrderBy(datum => datum.Order)
            .Select(datum => NullIfBlank(datum.Label)).OfType<string>().ToList();
        if (datums.Count > 0)
        {
            parts.Add(string.Join(FrameDatumSeparator, datums));
        }
        // The joined parts are not shortened. Only the fallback frame text is shortened, and it is
        // null when that text is blank too, which makes the caller drop the frame.
        return parts.Count > 0 ? string.Join(FramePartSeparator, parts) : Shorten(frame.Text, GeometricToleranceTextChars);
    }

    private static DrawingReviewDatumFacts BuildDatum(DatumTagInfo datum) => new()
    {
        Label = NullIfBlank(datum.Label),
        OwnerView = NullIfBlank(datum.OwnerView),
        Position = Round(datum.Position, PositionDigits)
    };

    /// <summary>
    /// Whitespace-only text counts as missing. Any other text is returned trimmed.
    /// </summary>
    private static string? NullIfBlank(string? text) =>
        string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>
    /// Blank text gives null rather than an empty string, so the property is left out of the JSON.
    /// </summary>
    private static string? Shorten(string? text, int max)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        // Each CR and each LF becomes its own space, so a CRLF pair leaves two spaces. Inner
        // spacing is otherwise kept and only the ends are trimmed.
        var normalized = text.Replace('\r', ' ').Replace('\n', ' ').Trim();
        // Cuts on UTF-16 length. A 75-character dimension text with limit 60 becomes its first 60
        // characters plus "…", 61 in total.
        return normalized.Length > max ? normalized[..max] + "…" : normalized;
    }

    /// <summary>
    /// Rounds each element of an array, such as a position or outline. A null array passes through
    /// as null.
    /// </summary>
    private static double[]? Round(double[]? values, int digits) =>
        values?.Select(v => Math.Round(v, digits)).ToArray();

    /// <summary>
    /// A null value stays null instead of becoming 0, so a missing value is left out of the JSON.
    /// </summary>
    private static double? Round(double? value, int digits) =>
        value is null ? null : Math.Round(value.Value, digits);
}

/// <summary>
/// Facts about the model behind the drawing, filled only when a model summary exists. Each nullable
/// property is left out of the JSON when null.
/// </summary>
public sealed class DrawingReviewSubjectFacts
{
    [JsonPropertyName("file")]
    public string? File { get; init; }
    [JsonPropertyName("docType")]
    public string? DocType { get; init; }
    [JsonPropertyName("material")]
    public string? Material { get; init; }
    [JsonPropertyName("boundingBoxMm")]
    public double[]? BoundingBoxMm { get; init; }
    [JsonPropertyName("linearUnit")]
    public string? LinearUnit { get; init; }
    [JsonPropertyName("isSheetMetal")]
    public bool? IsSheetMetal { get; init; }
    [JsonPropertyName("hasFlatPattern")]
    public bool? HasFlatPattern { get; init; }
    [JsonPropertyName("hasInternalFeatures")]
    public bool? HasInternalFeatures { get; init; }
    [JsonPropertyName("featureCount")]
    public int? FeatureCount { get; init; }
    [JsonPropertyName("partTypeGuess")]
    public string? PartTypeGuess { get; init; }
    [JsonPropertyName("massKg")]
    public double? MassKg { get; init; }
    [JsonPropertyName("candidates")]
    public DrawingReviewModelCandidateFacts? Candidates { get; init; }
    /// <summary>
    /// Never null. Written as [] when the model class yields no expectations.
    /// </summary>
    [JsonPropertyName("expects")]
    public List<DrawingReviewModelExpectationFacts> Expects { get; init; } = new();
    [JsonPropertyName("geometry")]
    public string? Geometry { get; init; }
}

/// <summary>
/// Counts copied directly from the model's dimension candidates. Present only when the model
/// summary supplied them.
/// </summary>
public sealed class DrawingReviewModelCandidateFacts
{
    [JsonPropertyName("modelDimensions")]
    public int ModelDimensions { get; init; }
    [JsonPropertyName("markedForDrawing")]
    public int MarkedForDrawing { get; init; }
    [JsonPropertyName("holeCallouts")]
    public int HoleCallouts { get; init; }
    [JsonPropertyName("toleranced")]
    public int Toleranced { get; init; }
    [JsonPropertyName("geometricTolerances")]
    public int GeometricTolerances { get; init; }
    [JsonPropertyName("datums")]
    public int Datums { get; init; }
    [JsonPropertyName("surfaceFinishes")]
    public int SurfaceFinishes { get; init; }
}

/// <summary>
/// One coverage expectation as BuildSubject flattens it: id, count and requirement text.
/// </summary>
public sealed class DrawingReviewModelExpectationFacts
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = "";
    [JsonPropertyName("count")]
    public int Count { get; init; }
    [JsonPropertyName("requirement")]
    public string Requirement { get; init; } = "";
}

/// <summary>
/// PaperSize is filled only when a structural sheet matched by name, and Projection prefers the
/// snapshot's value over the structure's guess.
/// </summary>
public sealed class DrawingReviewSheetFacts
{
    [JsonPropertyName("name")]
    public string Name { get; init; } = "";
    [JsonPropertyName("paperSize")]
    public string? PaperSize { get; init; }
    [JsonPropertyName("widthMm")]
    public double? WidthMm { get; init; }
    [JsonPropertyName("heightMm")]
    public double? HeightMm { get; init; }
    [JsonPropertyName("scale")]
    public string? Scale { get; init; }
    [JsonPropertyName("format")]
    public string? Format { get; init; }
    [JsonPropertyName("projection")]
    public string? Projection { get; init; }
}

/// <summary>
/// DimensionCount covers every dimension the snapshot assigns to this view by name, including those
/// outside the capped dimension sample.
/// </summary>
public sealed class DrawingReviewViewFacts
{
    [JsonPropertyName("name")]
    public string Name { get; init; } = "";
    [JsonPropertyName("type")]
    public string? Type { get; init; }
    [JsonPropertyName("orientation")]
    public string? Orientation { get; init; }
    [JsonPropertyName("scale")]
    public double? Scale { get; init; }
    [JsonPropertyName("usesSheetScale")]
    public bool? UsesSheetScale { get; init; }
    [JsonPropertyName("displayMode")]
    public string? DisplayMode { get; init; }
    [JsonPropertyName("configuration")]
    public string? Configuration { get; init; }
    [JsonPropertyName("refModel")]
    public string? RefModel { get; init; }
    [JsonPropertyName("outline")]
    public double[]? Outline { get; init; }
    [JsonPropertyName("dimensionCount")]
    public int DimensionCount { get; init; }
    [JsonPropertyName("centerMarks")]
    public int CenterMarks { get; init; }
    [JsonPropertyName("centerLines")]
    public int CenterLines { get; init; }
    [JsonPropertyName("sectionLabels")]
    public List<string>? SectionLabels { get; init; }
}

/// <summary>
/// Balloon is either true or absent, never false.
/// </summary>
public sealed class DrawingReviewNoteFacts
{
    [JsonPropertyName("id")]
    public string? Id { get; init; }
    [JsonPropertyName("text")]
    public string? Text { get; init; }
    [JsonPropertyName("ownerView")]
    public string? OwnerView { get; init; }
    [JsonPropertyName("sheetFormat")]
    public bool? SheetFormat { get; init; }
    [JsonPropertyName("balloon")]
    public bool? Balloon { get; init; }
    [JsonPropertyName("position")]
    public double[]? Position { get; init; }
}

/// <summary>
/// The tolerance fields and the hole-callout and reference flags are present only when a structural
/// placement matched this dimension.
/// </summary>
public sealed class DrawingReviewDimensionFacts
{
    [JsonPropertyName("id")]
    public string? Id { get; init; }
    [JsonPropertyName("type")]
    public string? Type { get; init; }
    [JsonPropertyName("text")]
    public string? Text { get; init; }
    [JsonPropertyName("valueMm")]
    public double? ValueMm { get; init; }
    [JsonPropertyName("ownerView")]
    public string? OwnerView { get; init; }
    [JsonPropertyName("feature")]
    public string? Feature { get; init; }
    [JsonPropertyName("toleranceType")]
    public string? ToleranceType { get; init; }
    [JsonPropertyName("toleranceMin")]
    public double? ToleranceMin { get; init; }
    [JsonPropertyName("toleranceMax")]
    public double? ToleranceMax { get; init; }
    [JsonPropertyName("toleranceFit")]
    public string? ToleranceFit { get; init; }
    [JsonPropertyName("holeCallout")]
    public bool? HoleCallout { get; init; }
    [JsonPropertyName("reference")]
    public bool? Reference { get; init; }
}

/// <summary>
/// One geometric tolerance: where it sits, its feature control frames with their datum references,
/// its text and whether it is attached.
/// </summary>
public sealed class DrawingReviewGeometricToleranceFacts
{
    /// <summary>
    /// Trimmed, or null when blank.
    /// </summary>
    [JsonPropertyName("ownerView")]
    public string? OwnerView { get; init; }
    /// <summary>
    /// One joined string per frame that produced any text, in the tolerance's frame order.
    /// </summary>
    [JsonPropertyName("frames")]
    public List<string> Frames { get; init; } = new();
    /// <summary>Characters from the drawing, shortened to one line.</summary>
    [JsonPropertyName("text")]
    public string? Text { get; init; }
    /// <summary>
    /// Trimmed, or null when blank.
    /// </summary>
    [JsonPropertyName("datumIdentifier")]
    public string? DatumIdentifier { get; init; }
    [JsonPropertyName("attached")]
    public bool? Attached { get; init; }
    [JsonPropertyName("position")]
    public double[]? Position { get; init; }
}

/// <summary>
/// Built only when the structural read ran. The label and owner view are trimmed, or null when
/// blank.
/// </summary>
public sealed class DrawingReviewDatumFacts
{
    [JsonPropertyName("label")]
    public string? Label { get; init; }
    [JsonPropertyName("ownerView")]
    public string? OwnerView { get; init; }
    /// <summary>
    /// Where the datum's symbol is on the sheet.
    /// </summary>
    [JsonPropertyName("position")]
    public double[]? Position { get; init; }
}

public sealed class DrawingReviewTitleBlockFacts
{
    /// <summary>
    /// Always non-blank, because Build drops title block fields with blank names.
    /// </summary>
    [JsonPropertyName("field")]
    public string? Field { get; init; }
    /// <summary>The field's value, shortened to one line.</summary>
    [JsonPropertyName("value")]
    public string? Value { get; init; }
    /// <summary>True when the field shows resolved content. Sheet-format notes are not fields — see
    /// "sheetFormatNotes" in counts.</summary>
    [JsonPropertyName("displayed")]
    public bool? Displayed { get; init; }
}

/// <summary>
/// Every table from the snapshot, with no cap. Rows and Columns are copied as read.
/// </summary>
public sealed class DrawingReviewTableFacts
{
    [JsonPropertyName("type")]
    public string? Type { get; init; }
    [JsonPropertyName("rows")]
    public int Rows { get; init; }
    [JsonPropertyName("columns")]
    public int Columns { get; init; }
    [JsonPropertyName("anchored")]
    public bool? Anchored { get; init; }
}
