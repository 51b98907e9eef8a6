using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// The model digest's compact text map: the envelope, then the named feature chain in tree order, each
/// feature with its type, suppression and (when the placement read answered) where its faces sit.
/// Lines are whole or absent: the map stops before the line that would pass its budget and says how many
/// features were left out.
/// </summary>
internal static class DigestModelMap
{
    private const string NameKey = "name";
    private const string TypeKey = "type";
    private const string SuppressedKey = "suppressed";

    internal static string Render(
        IReadOnlyList<Dictionary<string, object?>> features,
        int featureTotal,
        int maxChars,
        ParametricEnvelope? envelope,
        IReadOnlyList<FeatureSpatialIndex.FeatureSpatialSummary>? placement,
        string? header)
    {
        if (maxChars <= 0) return "";
        var lines = new List<string>();
        if (!string.IsNullOrWhiteSpace(header)) lines.Add(header!.Trim());
        if (envelope is not null) lines.Add(EnvelopeLine(envelope));
        lines.Add($"Features ({features.Count} of {featureTotal}, tree order):");

        var text = new StringBuilder();
        foreach (var line in lines)
        {
            if (text.Length + line.Length + 1 > maxChars) return text.ToString().TrimEnd('\n');
            text.Append(line).Append('\n');
        }

        for (int i = 0; i < features.Count; i++)
        {
            var line = FeatureLine(i + 1, features[i], placement);
            // Room is kept for the closing "more" line whenever features remain after this one.
            var remainingAfter = featureTotal - (i + 1);
            var closing = remainingAfter > 0 ? MoreLine(remainingAfter).Length + 1 : 0;
            if (text.Length + line.Length + 1 + closing > maxChars)
            {
                var more = MoreLine(featureTotal - i);
                if (text.Length + more.Length <= maxChars) text.Append(more).Append('\n');
                return text.ToString().TrimEnd('\n');
            }
            text.Append(line).Append('\n');
        }
        if (featureTotal > features.Count)
        {
            var more = MoreLine(featureTotal - features.Count);
            if (text.Length + more.Length <= maxChars) text.Append(more).Append('\n');
        }
        return text.ToString().TrimEnd('\n');
    }

    /// <summary>
    /// The map cut to at most <paramref name="targetChars"/> by dropping whole lines from the end and
    /// marking the cut; empty when not even the first line fits.
    /// </summary>
    internal static string Shrink(string map, int targetChars)
    {
        if (string.IsNullOrEmpty(map) || targetChars <= 0) return "";
        if (map.Length <= targetChars) return map;
        const string Cut = "…";
        var lines = map.Split('\n').ToList();
        while (lines.Count > 0)
        {
            lines.RemoveAt(lines.Count - 1);
            var candidate = string.Join("\n", lines);
            if (lines.Count > 0 && candidate.Length + 1 + Cut.Length <= targetChars) return candidate + "\n" + Cut;
        }
        return "";
    }

    private static string EnvelopeLine(ParametricEnvelope envelope)
    {
        var parts = new List<string>();
        if (envelope.BoxMm is { Length: >= 6 } b)
            parts.Add($"X {F(b[0])}..{F(b[3])}, Y {F(b[1])}..{F(b[4])}, Z {F(b[2])}..{F(b[5])} mm");
        if (envelope.SolidBodyCount is int bodies) parts.Add($"{bodies} solid bod{(bodies == 1 ? "y" : "ies")}");
        if (!string.IsNullOrWhiteSpace(envelope.MaterialName)) parts.Add(envelope.MaterialName!);
        if (envelope.MassKg is double mass) parts.Add($"{F(mass)} kg");
        return "Envelope: " + (parts.Count == 0 ? "unknown" : string.Join("; ", parts));
    }

    private static string FeatureLine(int position, Dictionary<string, object?> feature,
        IReadOnlyList<FeatureSpatialIndex.FeatureSpatialSummary>? placement)
    {
        var name = feature.TryGetValue(NameKey, out var n) ? n as string ?? "" : "";
        var type = feature.TryGetValue(TypeKey, out var t) ? t as string ?? "" : "";
        var line = new StringBuilder().Append(position).Append(". ").Append(name);
        if (type.Length > 0) line.Append(" [").Append(type).Append(']');
        if (feature.TryGetValue(SuppressedKey, out var s) && s is true) line.Append(" (suppressed)");
        var where = placement?.FirstOrDefault(p => string.Equals(p.FeatureName, name, StringComparison.Ordinal));
        if (where is { CentroidMm.Length: >= 3 } w)
            line.Append(" @ (").Append(F(w.CentroidMm[0])).Append(", ").Append(F(w.CentroidMm[1])).Append(", ")
                .Append(F(w.CentroidMm[2])).Append(") mm, ").Append(w.FaceCount).Append(" faces");
        return line.ToString();
    }

    private static string MoreLine(int count) => $"… +{count} more feature{(count == 1 ? "" : "s")}";

    private static string F(double value) => value.ToString("0.#", CultureInfo.InvariantCulture);
}
