/*
 * Holds the results of drafting passes as one JSON document: each StoredReading records one pass
 * for a (fingerprint, sheet) pair, with its state, attempt count, timing, failure text and the
 * reading itself, and StandardReadings keeps a list of them. Keep replaces an earlier entry for
 * the same pair, and ToJson and FromJson round-trip the list with null properties left out.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Learning;

/// <summary>What one (fingerprint, sheet) drafting pass was understood to say.</summary>
public sealed class StoredReading
{
    [JsonPropertyName("fingerprint")]
    public string Fingerprint { get; set; } = "";
    [JsonPropertyName("sheet")]

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Sheet { get; set; }
    [JsonPropertyName("extraction")]

    public ExtractionStamp Extraction { get; set; } = new();
    /// <summary>The pass's state; a new reading starts as "running".</summary>
    [JsonPropertyName("state")]
    public string State { get; set; } = "running";
    [JsonPropertyName("attempts")]
    public int Attempts { get; set; }
    [JsonPropertyName("startedAtMs")]
    public long StartedAtMs { get; set; }
    [JsonPropertyName("finishedAtMs")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? FinishedAtMs { get; set; }
    [JsonPropertyName("failure")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Failure { get; set; }
    [JsonPropertyName("reading")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public JsonObject? Reading { get; set; }
    /// <summary>
    /// Both keys compare ordinally and case-sensitively; a null Sheet matches only another null
    /// Sheet.
    /// </summary>
    public bool Reads(string fingerprint, string sheet) =>
        string.Equals(Fingerprint, fingerprint, StringComparison.Ordinal) &&
        string.Equals(Sheet, sheet, StringComparison.Ordinal);
}

/// <summary>
/// The whole map, one document, holding one reading per (fingerprint, sheet).
/// </summary>
public sealed class StandardReadings
{
    /// <summary>
    /// A map whose JSON lacks schemaVersion still reads back as 1, from the initializer below.
    /// </summary>
    public const int CurrentSchemaVersion = 1;
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    [JsonPropertyName("readings")]
    public List<StoredReading> Readings { get; set; } = new();
    /// <summary>Replaces any earlier reading of the same (fingerprint, sheet).</summary>
    public void Keep(StoredReading reading)
    {
        ArgumentNullException.ThrowIfNull(reading);
        // Removing before adding keeps one entry per pair and puts the new reading last.
        Readings.RemoveAll(held => held.Reads(reading.Fingerprint, reading.Sheet!));
        Readings.Add(reading);
    }
    public string ToJson() => JsonSerializer.Serialize(this, Json);
    /// <summary>
    /// A JSON text of just null deserializes to null, which is turned into a JsonException here.
    /// </summary>
    public static StandardReadings FromJson(string json) =>
        JsonSerializer.Deserialize<StandardReadings>(json, Json)
        ?? throw new JsonException("the readings JSON holds no readings");
    /// <summary>
    /// Null properties are dropped on write, so a stored reading without a sheet, finish time,
    /// failure or reading reads back with those as null.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}
