/*
 * Carries an insert_component request as JSON-mapped records: the spec holds the file path,
 * optional per-instance placements and three rotations, and each placement is a millimetre point
 * that InMeters turns into a Vec3 in metres.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.FeatureEngine.Operations.InsertComponent;

/// <summary>
/// One insert_component position in millimetres, with its conversion to metres.
/// </summary>
public sealed record InsertComponentPoint(double XMm, double YMm, double ZMm)
{
    /// <summary>
    /// The primary-constructor parameters are redeclared as properties so the JsonPropertyName
    /// attributes apply to the serialized names.
    /// </summary>
    [JsonPropertyName("xMm")]
    public double XMm { get; init; } = XMm;

    [JsonPropertyName("yMm")]
    public double YMm { get; init; } = YMm;

    [JsonPropertyName("zMm")]
    public double ZMm { get; init; } = ZMm;

    /// <summary>
    /// Converts each axis on its own with UnitConvert.MmToMeters.
    /// </summary>
    public Vec3 InMeters() => new(UnitConvert.MmToMeters(XMm), UnitConvert.MmToMeters(YMm), UnitConvert.MmToMeters(ZMm));
}

/// <summary>
/// Fields missing from the JSON keep their defaults: an empty file path, an empty placement list,
/// and zero for each rotation.
/// </summary>
public sealed record InsertComponentSpec
{
    [JsonPropertyName("filePath")]
    public string FilePath { get; init; } = "";

    // Optional: one position per instance to insert.
    [JsonPropertyName("placements")]
    public IReadOnlyList<InsertComponentPoint> Placements { get; init; } = new List<InsertComponentPoint>();

    [JsonPropertyName("rotateXRad")]
    public double RotateXRad { get; init; }

    [JsonPropertyName("rotateYRad")]
    public double RotateYRad { get; init; }

    [JsonPropertyName("rotateZRad")]
    public double RotateZRad { get; init; }
}
