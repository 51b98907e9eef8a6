using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Vellafen.FeatureEngine.Operations.SaveBodies;

/// <summary>
/// Input for the save_bodies_to_parts tool — save each solid body of a
/// multi-body part to its own single-body part file (validated by
/// <see cref="SaveBodiesInputNormalizer"/>).
/// </summary>
public sealed class SaveBodiesSpec
{
    /// <summary>
    /// Required in practice: the normalizer refuses input without it, and CheckPreconditions checks
    /// it again.
    /// </summary>
    [JsonPropertyName("directory")]
    public string Directory { get; init; }

    /// <summary>
    /// An empty list means every solid body of the part.
    /// </summary>
    [JsonPropertyName("bodyNames")]
    public IReadOnlyList<string> BodyNames { get; init; } = new List<string>();

    /// <summary>
    /// Joined to each file stem with "-", e.g. prefix "A" and body "Rib" give "A-Rib.sldprt".
    /// </summary>
    [JsonPropertyName("filePrefix")]
    public string FilePrefix { get; init; }

    /// <summary>
    /// Rename map: body name → the file stem the body is saved under.
    /// A body that is not mapped is saved under its body name; empty or
    /// whitespace mappings are ignored.
    /// </summary>
    [JsonPropertyName("partNames")]
    public IReadOnlyDictionary<string, string> PartNames { get; init; } =
        new Dictionary<string, string>();

    /// <summary>
    /// Replace a file that already exists at the target path.
    /// </summary>
    [JsonPropertyName("overwrite")]
    public bool Overwrite { get; init; }
}
