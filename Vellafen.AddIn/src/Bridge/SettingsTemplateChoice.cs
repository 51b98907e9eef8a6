using System.Linq;
using Vellafen.AddIn.Core.Drawings;
using Vellafen.Drawings.Contracts.Standard;
using Vellafen.Drawings.Planning;
using Vellafen.Drawings.Replica;
using Vellafen.Shared;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// What the learning group needs to show its template choice: the choice itself, and which finished
/// drawings the business's library can still put on their sheet format. Moved off the bridge so the
/// decisions are testable without one.
/// </summary>
internal static class SettingsTemplateChoice
{
    public const string Choice = "activeTemplateChoice";

    public const string LegacyMode = "activeTemplateMode";

    public const string SheetFormatOnThisComputer = "sheetFormatOnThisComputer";

    /// <summary>
    /// Carries the choice and records, per reference, whether THIS computer's library holds the format
    /// a finished drawing of it is built on.
    /// </summary>
    public static void Stamp(JObject payload, IReadOnlySet<string> referencesWithTheirFormat)
    {
        // The legacy mode key is read as a fallback, so older payloads still produce a choice.
        payload[Choice] = DrawingTemplateChoices.Read(payload.Value<string>(Choice), payload.Value<string>(LegacyMode), false);

        if (payload["artifacts"] is not JArray artifacts)
        {
            return;
        }

        foreach (var artifact in artifacts.OfType<JObject>())
        {
            var artifactId = artifact.Value<string>("artifactId");
            if (artifactId is not null && referencesWithTheirFormat.Contains(artifactId))
            {
                artifact[SheetFormatOnThisComputer] = true;
            }
        }
    }

    /// <summary>
    /// Which reference parts THIS business's replica library still holds their sheet format for -
    /// matched by the part under its own fingerprint rather than by file name.
    /// </summary>
    public static IReadOnlySet<string> ReferencesWithTheirFormat(ReplicaStore replicas, string standardId, string listing)
        => ListedArtifacts.Parse(listing)
            .Where(artifact => DrawingReferenceKinds.IsStoredReferenceType(artifact.ArtifactType)
                && artifact.Fingerprint is { Length: > 0 } fingerprint
                && ReferenceSheet.Stored(replicas, standardId, fingerprint)?.SheetFormatFile is { Length: > 0 })
            .Select(artifact => artifact.ArtifactId)
            .ToHashSet(StringComparer.Ordinal).ToReadOnlySet();
}
