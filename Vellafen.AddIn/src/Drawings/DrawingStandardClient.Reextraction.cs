using System.Text.Json;
using Vellafen.AddIn.Core.Api;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// The retype of a stored artifact's part type — by a detector from its model, or by the engineer.
/// </summary>
public sealed partial class DrawingStandardClient
{
    /// <summary>Retype an artifact as its drawn model's detector decided.</summary>
    public Task<StandardWrite> RetypeFromItsModelAsync(
        string standardId, string artifactId, string partType, string drawnModel, CancellationToken ct = default)
        => RetypeAsync(standardId, artifactId, new Dictionary<string, string>
        {
            ["partType"] = partType,
            ["partTypeSource"] = "detector",
            ["drawnModel"] = drawnModel,
        }, ct);

    /// <summary>Retype an artifact as the engineer chose.</summary>
    public Task<StandardWrite> RetypeByTheEngineerAsync(
        string standardId, string artifactId, string partType, CancellationToken ct = default)
        => RetypeAsync(standardId, artifactId, new Dictionary<string, string>
        {
            ["partType"] = partType,
            ["partTypeSource"] = "user",
            ["drawnModel"] = "",
        }, ct);

    /// <summary>
    /// The outcome text names the artifact and part type for the log; partType must be in the body,
    /// or the indexer throws.
    /// </summary>
    private Task<StandardWrite> RetypeAsync(
        string standardId, string artifactId, Dictionary<string, string> body, CancellationToken ct)
        => WriteAsync(
            HttpMethod.Put,
            VellafenRoutes.DrawingStandardArtifactPartType(standardId, artifactId),
            JsonSerializer.Serialize(body),
            "retyping " + artifactId + " as " + body["partType"],
            StandardWrite.RefusedRetype,
            ct);
}
