using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

/// <summary>A view role a part type's drawings carry, and whether it is required.</summary>
public sealed class ViewRoleRule
{
    [JsonPropertyName("role")] public string Role { get; set; } = "";
    [JsonPropertyName("required")] public bool Required { get; set; }

    /// <summary>When an optional view is drawn; null when the references did not say.</summary>
    [JsonPropertyName("optionalWhen")] public string? OptionalWhen { get; set; }
    [JsonPropertyName("variability")] public string Variability { get; set; } = "Unknown";
    [JsonPropertyName("confidence")] public double Confidence { get; set; }
}

/// <summary>Where a view of one role sits on the sheet and how it is drawn, as the references show it.</summary>
public sealed class ViewLayoutRule
{
    [JsonPropertyName("role")] public string Role { get; set; } = "";
    [JsonPropertyName("zone")] public string Zone { get; set; } = "";

    /// <summary>The view's centre as a fraction of the sheet [x, y].</summary>
    [JsonPropertyName("normalizedCenter")] public double[]? NormalizedCenter { get; set; }

    /// <summary>The view this one is placed from (its parent).</summary>
    [JsonPropertyName("relativeTo")] public string? RelativeTo { get; set; }
    [JsonPropertyName("label")] public string? Label { get; set; }
    [JsonPropertyName("orientationName")] public string? OrientationName { get; set; }
    [JsonPropertyName("sourceViewKind")] public string? SourceViewKind { get; set; }
    [JsonPropertyName("exploded")] public bool? Exploded { get; set; }
    [JsonPropertyName("referencedConfiguration")] public string? ReferencedConfiguration { get; set; }
    [JsonPropertyName("displayMode")] public string? DisplayMode { get; set; }
    [JsonPropertyName("edgesInShadedMode")] public bool? EdgesInShadedMode { get; set; }

    /// <summary>"sheet" when the view takes the sheet scale, else its own.</summary>
    [JsonPropertyName("scaleMode")] public string? ScaleMode { get; set; }
    [JsonPropertyName("scaleDecimal")] public double? ScaleDecimal { get; set; }
    [JsonPropertyName("sourceCount")] public int SourceCount { get; set; }
    [JsonPropertyName("variability")] public string Variability { get; set; } = "Unknown";
    [JsonPropertyName("confidence")] public double Confidence { get; set; }
}

/// <summary>Where a recurring note sits on the sheet.</summary>
public sealed class NoteAnchorRule
{
    /// <summary>The note's text, normalized to group its variants.</summary>
    [JsonPropertyName("textKey")] public string TextKey { get; set; } = "";
    [JsonPropertyName("zone")] public string? Zone { get; set; }

    /// <summary>The note's anchor as a fraction of the sheet [x, y].</summary>
    [JsonPropertyName("normalizedPosition")] public double[]? NormalizedPosition { get; set; }
    [JsonPropertyName("route")] public string? Route { get; set; }
    [JsonPropertyName("color")] public int? Color { get; set; }
    [JsonPropertyName("sourceCount")] public int SourceCount { get; set; }
    [JsonPropertyName("confidence")] public double Confidence { get; set; }
}

/// <summary>Whether a sheet-metal part's drawings carry bend notes, and the formats seen.</summary>
public sealed class BendNoteRule
{
    [JsonPropertyName("required")] public bool Required { get; set; }
    [JsonPropertyName("policy")] public string Policy { get; set; } = "";
    [JsonPropertyName("observedFormats")] public List<string> ObservedFormats { get; set; } = [];
    [JsonPropertyName("variability")] public string Variability { get; set; } = "Unknown";
    [JsonPropertyName("confidence")] public double Confidence { get; set; }
}

/// <summary>A yes-or-no convention, such as whether a flat pattern is drawn.</summary>
public sealed class BoolRule
{
    [JsonPropertyName("required")] public bool Required { get; set; }
    [JsonPropertyName("variability")] public string Variability { get; set; } = "Unknown";
    [JsonPropertyName("confidence")] public double Confidence { get; set; }
}

/// <summary>A list the references agree on, such as the title-block fields they fill.</summary>
public sealed class StandardRuleList
{
    [JsonPropertyName("values")] public List<string> Values { get; set; } = [];
    [JsonPropertyName("variability")] public string Variability { get; set; } = "Unknown";
    [JsonPropertyName("confidence")] public double Confidence { get; set; }
}

/// <summary>A scale seen on the references of one part type.</summary>
public sealed class ObservedScale
{
    [JsonPropertyName("value")] public string Value { get; set; } = "";
    [JsonPropertyName("partType")] public string PartType { get; set; } = "";
    [JsonPropertyName("sourceCount")] public int SourceCount { get; set; }
    [JsonPropertyName("sourceFingerprints")] public List<string> SourceFingerprints { get; set; } = [];
    [JsonPropertyName("confidence")] public double Confidence { get; set; }
}

/// <summary>A reference whose extraction failed, kept so it is not retried blindly.</summary>
public sealed class FailedReference
{
    [JsonPropertyName("reference")] public string Reference { get; set; } = "";
    [JsonPropertyName("fingerprint")] public string Fingerprint { get; set; } = "";
    [JsonPropertyName("reason")] public string Reason { get; set; } = "";
    [JsonPropertyName("mode")] public string? Mode { get; set; }
    [JsonPropertyName("responseChars")] public int? ResponseChars { get; set; }
    [JsonPropertyName("code")] public string? Code { get; set; }
    [JsonPropertyName("detail")] public string? Detail { get; set; }
}
