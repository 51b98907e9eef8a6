using System.Text.Json;
using System.Text.Json.Nodes;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Learning;

namespace Vellafen.Drawings.Contracts;

/// <summary>Mass and volume properties.</summary>
public sealed class MetadataProfile
{
    [System.Text.Json.Serialization.JsonPropertyName("massUnit")]
    public string? MassUnit { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("massDecimals")]
    public int? MassDecimals { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("massLabelTemplate")]
    public string? MassLabelTemplate { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("massDestination")]
    public string? MassDestination { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("massNoteColor")]
    public int? MassNoteColor { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("massNotePosition")]
    public double[]? MassNotePosition { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("dateFormat")]
    public string? DateFormat { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("materialRequired")]
    public bool? MaterialRequired { get; set; }

    /// <summary>General tolerance labels, e.g. ("linear", "unspecified").</summary>
    public Dictionary<string, string>? GeneralTolerances { get; set; }

    public string? GeometricTolerancingStandard { get; set; }

    /// <summary>The drawings' dominant units and decimals — read off the references, never guessed.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("linearUnit")]
    public string? LinearUnit { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("projection")]
    public string? Projection { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("linearDecimals")]
    public int? LinearDecimals { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("angularDecimals")]
    public int? AngularDecimals { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("unitSystem")]
    public string? UnitSystem { get; set; }

    /// <summary>In the units' system, not the model's: shaft references read fractional over metric models.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("usesFractions")]
    public bool? UsesFractions { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("fractionDenominator")]
    public int? FractionDenominator { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("sourceCount")]
    public int SourceCount { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("confidence")]
    public double Confidence { get; set; }

    /// <see cref="LearnedVariability"/>.
    [System.Text.Json.Serialization.JsonPropertyName("variability")]
    public string Variability { get; set; } = LearnedVariability.Unknown;
}

/// <summary>
/// Deterministic facts read from the document and its features — no VLM, no guessing.
/// This is what gates which drawing to build and which VLM-suggested actions are legal.
/// </summary>
public sealed class ModelContextSummary
{
    /// <summary>
    /// The <c>boundingBoxMm</c> wire member — named once for the contract JSON and
    /// for the two code paths that owe it rounding.
    /// </summary>
    private const string BoundingBoxMember = "boundingBoxMm";

    /// <summary>
    /// Model extents are said to 1 µm. Metric extents are round numbers; their
    /// binary floats are not — <c>100 mm</c> reads back as
    /// <c>99.999999999999972</c>, and that number is what the language model saw.
    /// One rounding, applied once, to everything that override values are built
    /// from: <c>mmToMeters</c> applies no precision, so the number given in is
    /// the number written in.
    /// </summary>
    private const int SaidExtentDigits = 3;

    /// <summary>The wire name of the machine's identification — kept for older contexts.</summary>
    public const string PartTypeGuessMember = "partTypeGuess";

    [System.Text.Json.Serialization.JsonPropertyName("file")]
    public string File { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("docType")]
    public string DocType { get; set; } = "part"; // part | assembly | drawing

    [System.Text.Json.Serialization.JsonPropertyName("material")]
    public string? Material { get; set; }

    /// <summary>
    /// The raw, unrounded envelope. Anything shown to the language model should use
    /// BoundingBoxSaidMm instead, and only the extraction path swaps in the rounded value.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("boundingBoxMm")]
    public double[]? BoundingBoxMm { get; set; }

    /// <summary>
    /// The envelope as the model says it, rounded to the micrometre — the rule
    /// the reference-extraction contract states once, shared with the feature
    /// summary it is enveloped beside, as a derived view rather than a second
    /// property that could be serialized unrounded.
    /// </summary>
    /// <remarks>
    /// The raw envelope is what the model contributes to the geometry
    /// fingerprint — a fact about the file that the text the model is shown
    /// should not put in its mouth. This is the single writer of that text for
    /// both paths that show it: the harness context and the reference
    /// extractor.
    /// </remarks>
    [System.Text.Json.Serialization.JsonIgnore]
    public double[]? BoundingBoxSaidMm => BoundingBoxMm?
        .Select(extent => Math.Round(extent, SaidExtentDigits))
        .ToArray();

    [System.Text.Json.Serialization.JsonPropertyName("linearUnit")]
    public string? LinearUnit { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("isSheetMetal")]
    public bool IsSheetMetal { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("hasFlatPattern")]
    public bool HasFlatPattern { get; set; }

    /// <summary>Sheet metal, or a model that genuinely carries a flat-pattern instance —
    /// the condition under which a flat-pattern view belongs on the drawing.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool MakesAFlatPattern => IsSheetMetal || HasFlatPattern;

    [System.Text.Json.Serialization.JsonPropertyName("flatBlankMm")]
    public double[]? FlatBlankMm { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("featureFlags")]
    public Dictionary<string, bool> FeatureFlags { get; set; } = new();

    [System.Text.Json.Serialization.JsonPropertyName("mirrorOf")]
    public string? MirrorOf { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("featureCount")]
    public int FeatureCount { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("hasInternalFeatures")]
    public bool HasInternalFeatures { get; set; }

    /// <summary>
    /// Left at "unknown" until something identifies the part. DrawingPartTypes.Normalize turns that
    /// into Machined.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("partTypeGuess")]
    public string PartTypeGuess { get; set; } = "unknown";

    [System.Text.Json.Serialization.JsonPropertyName("massKg")]
    public double? MassKg { get; set; }

    /// <summary>
    /// Not serialized. VolumeM3 does not survive a JSON round trip, so a deserialized summary
    /// always has it as null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public double? VolumeM3 { get; set; } // internal for metadata override math

    [System.Text.Json.Serialization.JsonPropertyName("customProperties")]
    public Dictionary<string, string> CustomProperties { get; set; } = new();

    /// <summary>
    /// The configuration whose mass and volume these measure — a model owns more than one.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? ActiveConfiguration { get; set; }

    /// <summary>
    /// The configuration the print at hand is drawn from. Distinct from
    /// <see cref="ActiveConfiguration"/> (the one whose mass and volume these carry):
    /// identical for a single-configuration model, divergent for one whose active
    /// configuration is bodyless — a sheet-metal model that ships flat, a solid part
    /// that ships suppressed.
    /// </summary>
    /// <remarks>
    /// Written into the wire context, and test_05 reads it off the variant it
    /// was shipped — which is why it must be the same word the sort asks about: the
    /// installed configurations, compared without case. The flat-pattern *instance* is
    /// drawn from wherever a model genuinely carries one (<see cref="HasFlatPattern"/>),
    /// not always the configuration on screen.
    /// </remarks>
    [System.Text.Json.Serialization.JsonPropertyName("drawnConfiguration")]
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? DrawnConfiguration { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("configurations")]
    public List<string> Configurations { get; set; } = new();

    /// <summary>An intentionally empty pose — a dissolved shell the shop still worksheets (9.14.7).</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool ShowsNoGeometry { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("flatPatternConfigName")]
    public string? FlatPatternConfigName { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("dimensionCandidates")]
    public DimensionCandidates? DimensionCandidates { get; set; }

    /// <summary>
    /// Geometry facts from the generated manufacturing drawing, including the
    /// final edit state. These are the only hole/thread callouts the QA gate may
    /// require or forbid; model drawing markers cannot make that decision.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("inventory")]
    public FeatureInventory? Inventory { get; set; }

    // Present only for weldments — see WeldmentProfile.
    [System.Text.Json.Serialization.JsonPropertyName("weldment")]
    public WeldmentProfile? Weldment { get; set; }

    /// <summary>
    /// Hash of the body's triangulated topology and measured features — the model
    /// an override set was made for, for this file right now. See <see cref="ModelStateFingerprint"/>.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("geometry")]
    public string? GeometryDigest { get; set; }

    /// <summary>What the model composition architecture makes decisions from: the one body
    /// being drawn — its envelope against the assembly's, its features measured in the
    /// frame the view frames from.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public ModelGeometryIndex? Geometry { get; set; }

    /// <summary>True when the measurements hold for <paramref name="configuration"/>: no configuration
    /// named, or the one they were measured in. Mass and volume are measured properties of a pose,
    /// not of the file, so they leave with it.</summary>
    private bool Measures(string? configuration) =>
        configuration == null || ConfigurationNames.Same(configuration, ActiveConfiguration);

    /// <summary>The summary drawn in <paramref name="configuration"/>, with that configuration's
    /// custom properties and material; mass and volume are dropped unless they were measured in it.</summary>
    public ModelContextSummary InConfiguration(
        string? configuration,
        Dictionary<string, string> customProperties,
        string? material)
    {
        // MemberwiseClone is shallow. Configurations, FeatureFlags, Geometry, Inventory and the
        // other reference members stay shared with this instance, so mutating them through the
        // copy changes the original. Only the members reassigned below are the copy's own.
        var measured = (ModelContextSummary)MemberwiseClone();
        measured.DrawnConfiguration = configuration;
        // The caller's dictionary is stored as it is, not copied. Later edits to it show up in the
        // returned summary.
        measured.CustomProperties = customProperties;
        measured.Material = material;
        // Mass and volume survive only when the requested configuration is the measured one, or
        // when none is named. Geometry and extents are kept in either case; AsDrawnIn is the
        // method that drops those.
        if (Measures(configuration))
        {
            return measured;
        }

        // Null rather than zero. Zero would read as a measured mass of nothing.
        measured.MassKg = null;
        measured.VolumeM3 = null;
        return measured;
    }

    /// <summary>
    /// The summary as the model is in one configuration — nothing of another is left wearing its name.
    /// <para>
    /// The measurements of a pose travel with it: a sheet-metal model's flat pattern is straight geometry with
    /// <i>no bends at all</i>, and the index read off the folded shape does not describe it. Naming the flat
    /// configuration without re-measuring it would leave a context whose geometry contradicted itself.
    /// </para>
    /// <para>
    /// So for any other configuration the geometry, its digest, the dimension candidates, the inventory, the
    /// extents, the flat blank, internal features, mass and volume are all dropped rather than carried over.
    /// </para>
    /// </summary>
    public ModelContextSummary AsDrawnIn(string? configuration)
    {
        // Returns this instance itself, not a copy. A caller that mutates the result mutates the
        // source summary.
        if (Measures(configuration))
        {
            // The one pose these numbers were read in — no copy, nothing rewritten.
            return this;
        }

        // A shallow copy again. Lists and dictionaries that are not nulled out below, such as
        // Configurations, CustomProperties and FeatureFlags, are still shared with the original.
        var unmeasured = (ModelContextSummary)MemberwiseClone();
        unmeasured.Geometry = null;
        unmeasured.GeometryDigest = null;
        unmeasured.DimensionCandidates = null;
        unmeasured.Inventory = null;
        unmeasured.BoundingBoxMm = null;
        unmeasured.FlatBlankMm = null;
        // False rather than unknown: the bool cannot say "not measured", so a re-posed summary
        // claims no internal features.
        unmeasured.HasInternalFeatures = false;
        unmeasured.MassKg = null;
        unmeasured.VolumeM3 = null;
        return unmeasured;
    }

    /// <summary>
    /// The summary as the model reference extractor saw it, value for value.
    /// <para>
    /// The serialized harness context without the machine's part-type guess (which is the extractor's own to
    /// make), and with the model extents rounded as they are said.
    /// </para>
    /// </summary>
    public JsonObject AsTheExtractionSeesIt()
    {
        // Serialized with the extraction step's own options, so member naming and null handling
        // follow that contract, not any default options. A summary that somehow did not serialize
        // to an object throws instead of returning partial fields.
        var fields = JsonSerializer.SerializeToNode(this, ReferenceExtractionInput.Json) as JsonObject
                     ?? throw new InvalidOperationException("a model context serializes to a JSON object");
        // Removed after serializing, so the part-type guess is never seen by the extractor,
        // whatever value it holds.
        fields.Remove(PartTypeGuessMember);
        // Overwrites the raw envelope that the serializer just wrote. For example,
        // 99.999999999999972 becomes 100. When there is no envelope, the serialized member is left
        // as the serializer wrote it.
        var bbox = BoundingBoxSaidMm;
        if (bbox != null)
        {
            fields[BoundingBoxMember] = JsonSerializer.SerializeToNode(bbox, ReferenceExtractionInput.Json);
        }

        return fields;
    }
}

public static class DrawingPartTypes
{
    public const string Machined       = "machined";
    public const string SheetMetal     = "sheet_metal";
    public const string Weldment       = "weldment";
    public const string Assembly       = "assembly";

    /// <summary>
    /// Maps a machine's free-text identification onto the known part types. The set is
    /// total over what the machine writes; a model the text cannot narrow is a machined
    /// part, not a third identity.
    /// </summary>
    public static string Normalize(string? value)
    {
        // Null, empty or whitespace becomes "", which matches no test below and so falls through
        // to Machined.
        var text = (value ?? "").Trim().ToLowerInvariant();
        // The order of the tests decides overlaps. "sheet metal assembly" becomes Assembly, and
        // "sheet metal weldment" becomes SheetMetal. "assembl" also matches "assembled" and
        // "assembly".
        if (text.Contains("assembl")) return Assembly;
        // Both words must appear, but in any order and anywhere, so "metal sheet" also matches.
        if (text.Contains("sheet") && text.Contains("metal")) return SheetMetal;
        // Matches the constant's own text "weldment" as a substring, so "weldments" matches too.
        if (text.Contains(Weldment)) return Weldment;
        return Machined;
    }
}
