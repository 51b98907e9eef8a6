using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

// How a reference the arrangement follows left its sheets out.
public sealed class FollowedReference
{
    /// <summary>
    /// Reference stays empty, not null, when unset, and the lists start empty, so they serialize as
    /// "" and [] rather than null.
    /// </summary>
    [JsonPropertyName("reference")]      public string Reference { get; init; } = "";
    [JsonPropertyName("sheet")]          public int Sheet { get; init; }
    [JsonPropertyName("sheetCount")]     public int SheetCount { get; init; }
    [JsonPropertyName("scale")]          public double? Scale { get; init; }
    [JsonPropertyName("sheetsLeftOut")]  public List<string> SheetsLeftOut { get; init; } = new();
    [JsonPropertyName("viewsLeftOut")]   public List<string> ViewsLeftOut  { get; init; } = new();
    [JsonPropertyName("conventions")]    public List<ReferenceConvention> Conventions { get; set; } = new();
}

public sealed class DrawingMeta
{
    /// <summary>
    /// This is the record's format version; a reader uses it to tell this layout from older ones.
    /// </summary>
    [JsonPropertyName("schemaVersion")]       public int SchemaVersion { get; init; } = 2;
    [JsonPropertyName("purpose")]             public string? Purpose { get; init; }
    [JsonPropertyName("drawingType")]         public string? DrawingType { get; init; }
    [JsonPropertyName("requestedScale")]      public double? RequestedScale { get; init; }
    [JsonPropertyName("standard")]            public string Standard { get; init; } = "ASME";
    /// <summary>
    /// The default projection is worked out when the object is created, from the default family
    /// table's sheet projection clause: it is first angle only when that text is exactly "first",
    /// and everything else gives the other projection.
    /// </summary>
    [JsonPropertyName("projection")]          public string Projection { get; init; } = DrawingProjections.Of(Families.FamilyTables.Default.Text(Families.FamilyClauses.SheetProjection) == "first");
    [JsonPropertyName("units")]               public string Units { get; init; } = "mm";
    [JsonPropertyName("defaultScale")]        public double DefaultScale { get; init; } = 1.0;
    /// <summary>
    /// This defaults to true, so a drawing with no value set is treated as if the model can make a
    /// flat pattern.
    /// </summary>
    [JsonPropertyName("modelMakesAFlatPattern")] public bool ModelMakesAFlatPattern { get; init; } = true;
    [JsonPropertyName("templatePath")]        public string? TemplatePath { get; init; }
    [JsonPropertyName("templateSource")]      public string? TemplateSource { get; init; }
    [JsonPropertyName("templateArtifactId")]  public string? TemplateArtifactId { get; init; }
    // What was sent as `template` - the choice itself, distinct from the file that came of it.
    // Omitted when no choice was made.
    [JsonPropertyName("templateChoice")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TemplateChoice { get; init; }
    [JsonPropertyName("requiresSectionView")] public bool RequiresSectionView { get; init; }
    [JsonPropertyName("requiresFlatPattern")] public bool RequiresFlatPattern { get; init; }
    // Where the unfolded view could not be made, and why. Omitted when there is nothing to report.
    [JsonPropertyName("flatPatternAbsent")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FlatPatternAbsence? FlatPatternAbsent { get; init; }
    [JsonPropertyName("standardId")]          public string? StandardId { get; init; }
    // Which edition of that standard the decision came from, and the fingerprints of the sheets it
    // was read from.
    [JsonPropertyName("standardVersion")]              public int? StandardVersion { get; init; }
    [JsonPropertyName("sourceReferenceFingerprints")] public List<string>? SourceReferenceFingerprints { get; init; }
    // 0..1.
    [JsonPropertyName("standardConfidence")] public double? StandardConfidence { get; init; }
    // Whether the drawing was built from a guess that a person should review.
    [JsonPropertyName("requiresHumanReview")] public bool RequiresHumanReview { get; init; }
    // Which of what a learned solution has this run covered.
    [JsonPropertyName("standardCoverage")] public StandardCoverage? StandardCoverage { get; init; }
    // The decision's own estimate of whether its sheet fits, naming what must give. Absent where the
    // sheet is known to fit or nobody could say.
    [JsonPropertyName("sheetFitWarning")] public string? SheetFitWarning { get; init; }
    // Marks a drawing whose arrangement is a default and not a decision; omitted when false.
    [JsonPropertyName("arrangedByDefaults")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool ArrangedByDefaults { get; init; }
    // Which reference sheet the arrangement read and how many sheets the reference has.
    [JsonPropertyName("followsReference")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FollowedReference? FollowsReference { get; init; }
    /// <summary>
    /// This ignore condition drops the whole object when it is null, so a reader should take a
    /// missing key to mean the scale was never raised.
    /// </summary>
    [JsonPropertyName("raisedToRead")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    // Present only where the scale was raised.
    public ScaleRaisedToRead? RaisedToRead { get; init; }
    // Which configuration of the saved model the drawing came from.
    [JsonPropertyName("modelConfiguration")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ModelConfiguration { get; init; }
    // What the learned arrangement came from.
    [JsonPropertyName("drawnFrom")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DrawnFrom? DrawnFrom { get; set; }

    /// <summary>
    /// This is computed from other fields and never written, so it must not be used as a source of
    /// data in the JSON.
    /// </summary>
    [JsonIgnore]
    public bool LeavesOutASectionByChoice => (FollowsReference is not null || ArrangedByDefaults) && !RequiresSectionView;
}

// The reference a learned arrangement followed: its name, whether it is chat-scoped, and its part type
// when present.
public sealed class DrawnFrom
{
    [JsonPropertyName("standard")]     public string Standard { get; init; } = "";
    [JsonPropertyName("reference")]    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Reference { get; init; }
    [JsonPropertyName("chatScoped")]   public bool ChatScoped { get; init; }
    [JsonPropertyName("partType")]     [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? PartType { get; init; }
    [JsonPropertyName("referenceModel")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? ReferenceModel { get; init; }
    [JsonPropertyName("targetModel")]    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? TargetModel { get; init; }

    /// <summary>
    /// With no use, only the standard's name is carried and every other field stays at its default,
    /// so Reference, PartType and the model names are null and drop out of the JSON; ChatScoped
    /// still serializes as false.
    /// </summary>
    public static DrawnFrom Of(StandardUse? use, string standardName) =>
        use is null ? new DrawnFrom { Standard = standardName } : new DrawnFrom
        {
            Standard = use.StandardName, Reference = use.ReferenceName, ChatScoped = use.ChatScoped,
            PartType = use.PartType, ReferenceModel = use.ReferenceModel, TargetModel = use.TargetModel
        };
}

// Why a scale was raised above the step its size earned.
public sealed record ScaleRaisedToRead(
    [property: JsonPropertyName("from")] double From,
    [property: JsonPropertyName("shareOfSheet")] double ShareOfSheet,
    [property: JsonPropertyName("largestThatFits")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? LargestThatFits);

public sealed record DrawingSheetPlan
{
    /// <summary>
    /// These defaults give a plan read without name or size a single sheet called "Sheet1" at size
    /// "A".
    /// </summary>
    [JsonPropertyName("name")]         public string Name { get; init; } = "Sheet1";
    [JsonPropertyName("size")]         public string Size { get; init; } = "A";
    [JsonPropertyName("scale")]        public double? Scale { get; init; }
    /// <summary>
    /// MinimumScale is always written, as null when unset, while MaximumScale is left out when
    /// null; readers must accept both a null value and a missing key.
    /// </summary>
    [JsonPropertyName("minimumScale")] public double? MinimumScale { get; init; }
    [JsonPropertyName("maximumScale")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? MaximumScale { get; init; }
    /// <summary>
    /// Views start as an empty list, so a sheet with no views serializes as [] and not null.
    /// </summary>
    [JsonPropertyName("views")]        public List<DrawingViewSpec> Views { get; init; } = new();
    // The reference sheet a learned arrangement was taken from, when the reference is made of
    // several sheets.
    [JsonPropertyName("followsReferenceSheet")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Standard.LearnedSheetRole? FollowsReferenceSheet { get; init; }
    // The model-specific sheet format this sheet was pointed at.
    [JsonPropertyName("sheetFormatFile")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SheetFormatFile { get; init; }
}
