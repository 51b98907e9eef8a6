using System.Text.Json.Serialization;

namespace Vellafen.FeatureEngine.Operations.SaveExport;

/// <summary>Save or export inputs.</summary>
public sealed class SaveExportSpec
{
    /// <summary>
    /// Target file path including extension.
    /// </summary>
    [JsonPropertyName("path")]
    public string Path { get; init; } = "";

    /// <summary>Format to write.</summary>
    [JsonPropertyName("format")]
    public SaveExportFormat Format { get; init; }

    /// <summary>When true for <see cref="SaveExportFormat.SaveActive"/>, host is asked to save if it can.</summary>
    [JsonPropertyName("saveActiveFirst")]
    public bool SaveActiveFirst { get; init; }

    /// <summary>
    /// When true, replace an existing destination file. Default false: an existing destination is
    /// refused rather than overwritten.
    /// </summary>
    [JsonPropertyName("overwrite")]
    public bool Overwrite { get; init; }

    /// <summary>
    /// When true, write a copy while the active document keeps its own name, instead of
    /// performing the default Save As.
    /// </summary>
    [JsonPropertyName("saveAsCopy")]
    public bool SaveAsCopy { get; init; }

    /// <summary>
    /// STEP only (optional). Linear mesh deviation, in millimetres.
    /// </summary>
    [JsonPropertyName("meshDeviationMm")]
    public double? MeshDeviationMm { get; init; }

    /// <summary>
    /// STEP only (optional). Allowed angular deviation, in degrees.
    /// </summary>
    [JsonPropertyName("meshAngleToleranceDeg")]
    public double? MeshAngleToleranceDeg { get; init; }

    /// <summary>
    /// STEP only (optional). Requested application protocol (ap203/ap214/ap242).
    /// </summary>
    [JsonPropertyName("requestedStepAp")]
    public string? RequestedStepAp { get; init; }

    /// <summary>
    /// DXF only (optional). Which DXF export variant to run.
    /// </summary>
    [JsonPropertyName("dxfSource")]
    public DxfSource DxfSource { get; init; }
}
