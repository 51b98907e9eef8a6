using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// Reads a standard's artifact listing and finds the files that belong together in it.
/// </summary>
internal static class ListedArtifacts
{
    /// <summary>
    /// The rows of a listing body: either a bare array or an object carrying it as <c>artifacts</c>.
    /// Rows without an id are skipped; a body that is not JSON lists nothing.
    /// </summary>
    public static IReadOnlyList<ListedArtifact> Parse(string body)
    {
        if (string.IsNullOrWhiteSpace(body)) return Array.Empty<ListedArtifact>();

        JToken root;
        try { root = JToken.Parse(body); }
        catch (Newtonsoft.Json.JsonReaderException) { return Array.Empty<ListedArtifact>(); }

        var rows = root as JArray ?? (root as JObject)?["artifacts"] as JArray;
        if (rows is null) return Array.Empty<ListedArtifact>();

        var listed = new List<ListedArtifact>();
        foreach (var row in rows.OfType<JObject>())
        {
            var id = Text(row, "artifactId");
            if (id is null) continue;
            var fileName = Text(row, "fileName") ?? Text(row, "displayName") ?? string.Empty;
            listed.Add(new ListedArtifact(
                id,
                fileName,
                Text(row, "artifactType") ?? DrawingReferenceKinds.ArtifactTypeOf(fileName),
                Text(row, "pairId"),
                Text(row, "fingerprint"))
            {
                DisplayName = Text(row, "displayName") ?? fileName,
                PartType = Text(row, "partType"),
                SheetPartTypes = (row["sheetPartTypes"] as JArray)?.Select(type => type.ToString())
                    .Where(type => type.Length > 0).ToList() ?? (IReadOnlyList<string>)Array.Empty<string>(),
            });
        }

        return listed;
    }

    /// <summary>
    /// The drawing with the given id first, then the models stored beside it under its pair key (the
    /// drawing's pair id, or its file name without extension). Nothing when the id is not listed.
    /// </summary>
    public static IEnumerable<ListedArtifact> DrawingWithItsModels(IReadOnlyList<ListedArtifact> listed, string? artifactId)
    {
        var drawing = listed.FirstOrDefault(artifact => artifact.ArtifactId == artifactId);
        if (drawing is null) yield break;

        yield return drawing;
        var pairKey = string.IsNullOrEmpty(drawing.PairId)
            ? Path.GetFileNameWithoutExtension(drawing.FileName)
            : drawing.PairId;
        foreach (var model in listed)
            if (!ReferenceEquals(model, drawing)
                && DrawingReferenceKinds.PairsWithADrawing(model.FileName)
                && string.Equals(model.PairId, pairKey, StringComparison.OrdinalIgnoreCase))
                yield return model;
    }

    private static string? Text(JObject row, string name) =>
        row[name]?.Type is JTokenType.String && row[name]!.ToString() is { Length: > 0 } text ? text : null;
}
