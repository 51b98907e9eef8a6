using System.Text.Json.Serialization;

using Vellafen.Drawings.Contracts.Standard;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// The structured pattern extracted from one reference drawing, with the drawings runtime's folded
/// decision carried alongside it.
/// </summary>
public sealed class ExtractedDrawingPattern
{
    /// <summary>
    /// Reference, fingerprint and key default to empty and part type to "unknown", so a report read
    /// without them still holds non-null strings.
    /// </summary>
    [JsonPropertyName("reference")] public string Reference { get; set; } = "";
    [JsonPropertyName("fingerprint")] public string Fingerprint { get; set; } = "";
    [JsonPropertyName("partType")] public string PartType { get; set; } = "unknown";

    /// <summary>Where <see cref="PartType"/> came from.</summary>
    [JsonPropertyName("partTypeSource")]
    public string PartTypeSource { get; set; }

    /// <summary>The verdict on this report's part type, where one was reached.</summary>
    [JsonPropertyName("partTypeVerdict")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ReferencePartTypeVerdict PartTypeVerdict { get; set; }

    /// <summary>How the type stands — see <see cref="ReferenceTypeCheck"/> — where this report carries one.</summary>
    [JsonPropertyName("typeCheck")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ReferenceTypeCheck TypeCheck { get; set; }

    /// <summary>
    /// Whether this report's type still awaits its SolidWorks read on the next learn — derived from the
    /// check where there is one, and otherwise from whether a model is at hand and the type was not
    /// already settled by the detector.
    /// </summary>
    /// <param name="withItsModel">The drawing has a referenced model.</param>
    public bool ReadsItsTypeAgain(bool withItsModel)
        => TypeCheck?.ReadAgainNextLearn ?? (withItsModel && !string.Equals(PartTypeSource, "detector", StringComparison.Ordinal));

    /// <summary>
    /// The role this reference drawing plays, read off its sheets — or <c>null</c> where no sheet
    /// carried a settled body.
    /// </summary>
    [JsonPropertyName("sheet")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LearnedSheet Sheet { get; set; }

    /// <summary>
    /// Records the type check and the type it stores; the source becomes "detector" where the check was
    /// settled by the model.
    /// </summary>
    public void Typed(ReferenceTypeCheck check)
    {
        // The check is stored before the type and source are taken from it; a null check throws
        // before either changes.
        TypeCheck = check ?? throw new ArgumentNullException(nameof(check));
        PartType = check.StoredType ?? "unknown";
        // Any state other than settled-by-model clears the source, so a later ReadsItsTypeAgain
        // call asks SolidWorks again when a model is at hand.
        PartTypeSource = check.State == "settled" && check.SettledBy == "model" ? "detector" : null;
    }

    /// <summary>A shallow copy of this pattern.</summary>
    public ExtractedDrawingPattern Copy() => (ExtractedDrawingPattern)MemberwiseClone();

    /// <summary>
    /// Records what the library read off the reference's own sheets — the role and the type it
    /// resolved — and keeps the current type when the sheets were silent.
    /// </summary>
    /// <param name="role">The resolved sheet role, or <c>null</c>.</param>
    public void LearnedFrom(LearnedSheetRole role)
    {
        // Sheet follows the role even when it is null, but the part type is only replaced when a
        // role was resolved, so silent sheets keep the current type.
        Sheet = role?.Sheet;
        if (role is not null)
            PartType = role.PartTypeFor(PartType);
    }

    [JsonPropertyName("items")] public List<ExtractedItem> Items { get; set; } = [];

    /// <summary>The host's standing reading of whether this model offers anything worth modelling on.</summary>
    [JsonPropertyName("usability")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ReferenceUsability Usability { get; set; }

    /// <summary>
    /// How this report's figures were requested, where the producer says so.
    /// </summary>
    [JsonPropertyName("extraction")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExtractionStamp Extraction { get; set; }

    // ── Corpus-curation decision (Drawings runtime) ──────────────────────

    [JsonPropertyName("layout")]
    public LayoutPolicy Layout { get; set; }

    /// <summary>
    /// The four policies below are the runtime's folded decision and serialise as null when unset,
    /// unlike the fields that carry WhenWritingNull.
    /// </summary>
    [JsonPropertyName("typography")]
    public TypographyPolicy Typography { get; set; }

    [JsonPropertyName("dimensions")]
    public DimensionPolicy Dimensions { get; set; }

    [JsonPropertyName("metadata")]
    public MetadataProfile Metadata { get; set; }

    /// <summary>
    /// This list serialises as null when unset; FilledTitleBlockFields below is left out entirely
    /// instead.
    /// </summary>
    [JsonPropertyName("formatOwnedNotes")]
    public List<string> FormatOwnedNotes { get; set; }

    [JsonPropertyName("filledTitleBlockFields")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string> FilledTitleBlockFields { get; set; }
}

/// <summary>One extracted/defining key-value pair with its variability classification.</summary>
public sealed class ExtractedItem
{
    /// <summary>
    /// The prefix of every item key the host derived rather than read — <c>extraction.error</c>,
    /// <c>extraction.mode</c>, <c>extraction.respChars</c>, and so on.
    /// </summary>
    public const string ExtractionKeyPrefix = "extraction.";

    /// <summary>The tool's own account of why an extraction did not happen — the failure reason the host reports.</summary>
    public const string ExtractionErrorKey = "extraction.error";

    /// <summary>What mode the worker settled on — see <see cref="ExtractionStamp.Mode"/>.</summary>
    public const string ExtractionModeKey = "extraction.mode";

    /// <summary>Size of the model response the worker parsed — 0 when none parsed.</summary>
    public const string ExtractionRespCharsKey = "extraction.respChars";

    /// <summary>Process exit code — 0 where the worker finished.</summary>
    public const string ExtractionCodeKey = "extraction.code";

    /// <summary>The worker's own reported reason for the outcome.</summary>
    public const string ExtractionDetailKey = "extraction.detail";

    /// <summary>
    /// Whether <paramref name="key"/> is one of the extraction keys the host writes itself, and so stays
    /// out of every kept-value answer and everything that counts them.
    /// </summary>
    public static bool IsWrittenByTheHost(string key)
        => WrittenByTheHost.Contains((key ?? "").Trim());

    /// <summary>
    /// The extraction keys the host writes, as a set.
    /// </summary>
    private static readonly HashSet<string> WrittenByTheHost =
        new(StringComparer.OrdinalIgnoreCase) { ExtractionErrorKey, ExtractionModeKey, ExtractionRespCharsKey, ExtractionCodeKey, ExtractionDetailKey };
    /// <summary>The key the host's part-type detector writes.</summary>
    public const string PartTypeKey = "partType";

    /// <summary>
    /// Key is compared by IsWrittenByTheHost after trimming and without regard to case, so "
    /// Extraction.Mode" counts as host-written.
    /// </summary>
    [JsonPropertyName("key")] public string Key { get; set; } = "";

    /// <summary>
    /// One value — the first stated, where the drawing gave more than one (see <see cref="Values"/>).
    /// </summary>
    [JsonPropertyName("value")] public string Value { get; set; }

    /// <summary>
    /// Every value the drawing stated, where more than one; null where the writer supplies none.
    /// </summary>
    [JsonPropertyName("values")] public List<string> Values { get; set; }

    /// <summary>
    /// Every non-blank <see cref="Values"/> entry, in order — or <see cref="Value"/> alone where there is
    /// no such entry and it is not blank.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<string> StatedValues
    {
        get
        {
            // A new list is built on every read, so callers may keep or change the result without
            // touching Values.
            var stated = new List<string>();
            if (Values is not null)
                foreach (var value in Values)
                    if (!string.IsNullOrWhiteSpace(value)) stated.Add(value);
            // Value is used only when Values yields nothing non-blank: Values ["", "M6"] with
            // Value "M8" gives ["M6"], while Values ["", " "] with Value "M8" gives ["M8"].
            if (stated.Count == 0 && !string.IsNullOrWhiteSpace(Value)) stated.Add(Value);
            return stated;
        }
    }

    /// <summary>
    /// Confidence has no default, so a missing entry reads as 0.
    /// </summary>
    [JsonPropertyName("confidence")] public double Confidence { get; set; }
    [JsonPropertyName("evidence")] public string Evidence { get; set; }
    [JsonPropertyName("variability")] public string Variability { get; set; } = "Unknown";

    /// <summary>
    /// Null means the producer did not say whether the value was inferred, which is distinct from
    /// false.
    /// </summary>
    [JsonPropertyName("inferred")] public bool? Inferred { get; set; }
}

/// <summary>
/// What the host <i>inspected</i> in the reference model. Values are tri-state where the API reports no
/// reading.
/// </summary>
public sealed class FeatureInventory
{
    [JsonPropertyName("hasCosmeticThreads")] public bool HasCosmeticThreads { get; set; }
    /// <summary>
    /// Null here means the API gave no reading, not that every thread came from the Hole Wizard.
    /// </summary>
    [JsonPropertyName("threadsOutsideHoleWizard")] public bool? ThreadsOutsideHoleWizard { get; set; }
    [JsonPropertyName("hasRevolvedGeometry")] public bool HasRevolvedGeometry { get; set; }
    [JsonPropertyName("bendCount")] public int BendCount { get; set; }
    /// <summary>
    /// K-factor stays null where no reading was taken, while the bend count falls back to 0.
    /// </summary>
    [JsonPropertyName("kFactor")] public double? KFactor { get; set; }
    /// <summary>
    /// Thickness is left out of the output when unknown instead of being written as null.
    /// </summary>
    [JsonPropertyName("sheetThicknessMm")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? SheetThicknessMm { get; set; }
    [JsonPropertyName("hasReferenceAxes")] public bool HasReferenceAxes { get; set; }

    [JsonPropertyName("holeGroups")] public List<HoleGroupInfo> HoleGroups { get; set; } = [];
}

/// <summary>Provenance and scale-relevant numbers for one modelled hole kind.</summary>
public sealed class HoleGroupInfo
{
    [JsonPropertyName("featureName")] public string FeatureName { get; set; }
    [JsonPropertyName("kind")] public string Kind { get; set; } = "unknown";
    [JsonPropertyName("diameterMm")] public double? DiameterMm { get; set; }
    [JsonPropertyName("depthMm")] public double? DepthMm { get; set; }
    [JsonPropertyName("isThrough")] public bool IsThrough { get; set; }
    [JsonPropertyName("threaded")] public bool Threaded { get; set; }
    [JsonPropertyName("fastenerSize")] public string FastenerSize { get; set; }
    [JsonPropertyName("counterboreDiameterMm")] public double? CounterboreDiameterMm { get; set; }
    [JsonPropertyName("countersinkDiameterMm")] public double? CountersinkDiameterMm { get; set; }
    /// <summary>
    /// Instance count defaults to 0, so a group read without it counts no holes.
    /// </summary>
    [JsonPropertyName("instanceCount")] public int InstanceCount { get; set; }
}
