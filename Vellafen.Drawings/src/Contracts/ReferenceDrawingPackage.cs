using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// Deserialisation target for a reference drawing package's JSON.
/// </summary>
public sealed class ReferenceDrawingPackage
{
    /// <summary>
    /// Carried verbatim; null when the package gives none.
    /// </summary>
    [JsonPropertyName("orgId")]
    public string? OrgId { get; set; }

    /// <summary>
    /// Names which standard the package's drawings follow, carried verbatim.
    /// </summary>
    [JsonPropertyName("standardId")]
    public string? StandardId { get; set; }

    /// <summary>
    /// The package's language, carried verbatim; <c>null</c> when none is given.
    /// </summary>
    [JsonPropertyName("language")]
    public string? Language { get; set; }

    /// <summary>
    /// Starts empty, so a package with no files key yields an empty list rather than null.
    /// </summary>
    [JsonPropertyName("files")]
    public List<ReferenceFile> Files { get; set; } = new();
}

/// <summary>
/// One file listed in a reference drawing package.
/// </summary>
public sealed class ReferenceFile
{
    /// <summary>
    /// Empty rather than null when the JSON leaves it out.
    /// </summary>
    [JsonPropertyName("fileName")]
    public string FileName { get; set; } = "";

    /// <summary>
    /// Empty rather than null when the JSON leaves it out; the type is kept as the raw string.
    /// </summary>
    [JsonPropertyName("fileType")]
    public string FileType { get; set; } = "";

    /// <summary>
    /// Null when the package gives no local path.
    /// </summary>
    [JsonPropertyName("localPath")]
    public string? LocalPath { get; set; }

    /// <summary>
    /// Null when the package gives no object key.
    /// </summary>
    [JsonPropertyName("s3Key")]
    public string? S3Key { get; set; }

    /// <summary>
    /// Key pairing the files that are renderings of one drawing.
    /// </summary>
    [JsonPropertyName("pairKey")]
    public string? PairKey { get; set; }

    /// <summary>
    /// The id of the item this file was supplied with, when there is one.
    /// </summary>
    [JsonPropertyName("artifactId")]
    public string? ArtifactId { get; set; }

    /// <summary>
    /// Defaults to false when the JSON leaves it out.
    /// </summary>
    [JsonPropertyName("keep")]
    public bool Keep { get; set; }
}
