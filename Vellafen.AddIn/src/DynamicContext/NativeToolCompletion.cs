using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using Vellafen.AddIn.Core;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.AddIn.Core.DynamicContext;

// What a COMPLETED native tool call hands the conversation: the user-facing wrap-up text for the chat
// reply, and any host findings to surface beside it as cards (the batch report and warnings).
internal sealed record NativeToolCompletion(
    string Text,
    IReadOnlyList<HostFinding> Findings)
{
    // The result property that carries a batch summary.
    private const string SummaryKey = "summary";

    /// <summary>
    /// Case-insensitive binding lets "leftUnchanged" or "LeftUnchanged" in the summary both fill
    /// BatchSummary.
    /// </summary>
    private static readonly JsonSerializerOptions SummaryJson = new() { PropertyNameCaseInsensitive = true };

    // The batch summary of a result as a host finding; null when the result carries none.
    internal static HostFinding? BatchOf(JsonElement root)
    {
        // A summary that is present but not an object counts as no batch, and the result falls
        // back to prose.
        if (!root.TryGetProperty(SummaryKey, out JsonElement summary) || summary.ValueKind != JsonValueKind.Object)
            return null;

        // A JSON null summary is filtered out above, so a null here throws; Of catches the
        // JsonException and returns null for the whole result.
        BatchSummary typed = JsonSerializer.Deserialize<BatchSummary>(summary, SummaryJson)
            ?? throw new JsonException("a batch result carried an empty summary");

        return new HostFinding(HostFindingKinds.BatchResult)
        {
            Batch = typed,
            Names = typed.LeftUnchanged
        };
    }

    // The completion for a native result JSON; null when it is empty, unparsable or not a success.
    internal static NativeToolCompletion? Of(string? resultJson)
    {
        if (string.IsNullOrWhiteSpace(resultJson))
            return null;

        try
        {
            using JsonDocument document = JsonDocument.Parse(resultJson);
            JsonElement root = document.RootElement;
            // Only a literal JSON true counts as success; "true" as a string or a missing field
            // returns null.
            if (root.TryGetProperty("success", out JsonElement success)
                && success.ValueKind == JsonValueKind.True)
            {
                // A batch result is reported as a finding, ahead of the warnings, instead of prose.
                IReadOnlyList<string> warnings = Warnings(root);
                if (BatchOf(root) is { } report)
                {
                    // The batch report goes first and each warning follows as its own finding; the
                    // chat text stays empty so nothing is said twice.
                    List<HostFinding> findings = warnings.Select(HostFinding.Report).Prepend(report).ToList();
                    return new NativeToolCompletion(string.Empty, findings);
                }

                return new NativeToolCompletion(
                    Prose(root, warnings),
                    Array.Empty<HostFinding>());
            }
        }
        catch (JsonException)
        {
            // Malformed JSON yields no completion rather than an exception to the caller.
            return null;
        }

        return null;
    }

    // The non-blank warning strings a successful result carries alongside its prose.
    private static IReadOnlyList<string> Warnings(JsonElement root)
    {
        return root.TryGetProperty("warnings", out JsonElement warningsElement)
            && warningsElement.ValueKind == JsonValueKind.Array
            ? warningsElement.EnumerateArray()
                .Select(warning => warning.GetString())
                .Where(note => !string.IsNullOrWhiteSpace(note))
                .OfType<string>()
                .ToList()
            : Array.Empty<string>();
    }

    private static string Prose(JsonElement root, IReadOnlyList<string> warnings)
    {
        var builder = new StringBuilder();
        string? execResult = ToolPayloadReader.ReadString(root, "userFacingMessage");
        // A supplied userFacingMessage replaces the generic "Done" line and the feature-count line
        // completely; warnings are still appended.
        if (execResult is { Length: > 0 })
        {
            builder.Append(execResult).Append('\n');
        }
        else
        {
            builder.Append("Done");
            string? featureName = ToolPayloadReader.ReadString(root, "featureName");
            if (featureName is { Length: > 0 })
                builder.Append($" — **{featureName}**");
            builder.Append('.').Append('\n');
            if (root.TryGetProperty("featureCountDelta", out JsonElement delta)
                && delta.TryGetInt32(out int featureCount)
                && featureCount > 1)
            {
                builder.Append($"- {featureCount} features added.").Append('\n');
            }
        }

        foreach (string note in warnings)
        {
            builder.Append($"- {note}").Append('\n');
        }

        // Trim drops the trailing newline, so "Done — **Boss1**." with no warnings comes back as a
        // single line.
        return builder.ToString().Trim();
    }
}
