using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Vellafen.FeatureEngine.Audit;

/// <summary>
/// Parses the per-tool JSONL audit files
/// (<c>{Path.GetTempPath()}/Vellafen/reports/vellafen-ops-{date}.jsonl</c>).
/// Each line is one request envelope with
/// <c>{ts, reqId, tool, durationMs, success, input, result}</c>.
/// <para>
/// The reader accepts both the nested <c>input</c> / <c>result</c>
/// objects and the older string-encoded <c>inputJson</c> /
/// <c>resultJson</c> fields. Callers consume the unified
/// <see cref="Entry"/> shape and don't need to know which form they
/// read.
/// </para>
/// </summary>
public static class JsonlReader
{
    /// <summary>
    /// Structured tuple for one parsed JSONL row.
    /// </summary>
    public sealed record Entry(
        string? Timestamp,
        string? RequestId,
        string? Tool,
        long DurationMs,
        bool Success,
        JsonObject? Input,
        JsonObject? Result);

    /// <summary>
    /// Read a JSONL file and yield one <see cref="Entry"/> per non-blank
    /// line. Corrupt lines are reported via the optional
    /// <paramref name="onSkip"/> callback and skipped — the caller gets a
    /// partial-fidelity view rather than a hard failure.
    /// Throws <see cref="FileNotFoundException"/> when the path doesn't exist.
    /// Returns an empty list for an existing-but-empty file (not an error).
    /// </summary>
    public static IReadOnlyList<Entry> ReadFile(
        string path,
        Action<int, string>? onSkip = null)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException(
                $"Audit JSONL not found: {path}",
                path);
        }

        var entries = new List<Entry>();
        // The whole file is read into memory at once; line numbers passed to onSkip are 1-based,
        // so the first line reports 1.
        var lines = File.ReadAllLines(path);

        for (var i = 0; i < lines.Length; i++)
        {
            var raw = lines[i];
            // Blank lines are skipped silently and never reach onSkip.
            if (string.IsNullOrWhiteSpace(raw)) continue;

            Entry? parsed;
            if (!TryParseLine(raw, out parsed))
            {
                onSkip?.Invoke(i + 1, raw);
                continue;
            }

            // TryParseLine returning true always sets a non-null entry, so the null-forgiving
            // operator holds.
            entries.Add(parsed!);
        }

        return entries;
    }

    /// <summary>
    /// Default path for the daily ops JSONL on the calling machine:
    /// <see cref="Path.GetTempPath"/> +
    /// <c>Vellafen/reports/vellafen-ops-{yyyy-mm-dd}.jsonl</c>.
    /// </summary>
    public static string DefaultPathForDate(DateTimeOffset date)
    {
        var tmp = Path.GetTempPath();
        // The date is taken in local time, matching the build sink's partitioning; an instant just
        // after UTC midnight can map to the previous or next day's file.
        var yyyyMmDd = date.ToLocalTime().ToString("yyyy-MM-dd");
        return Path.Combine(tmp, "Vellafen", "reports", $"vellafen-ops-{yyyyMmDd}.jsonl");
    }

    /// <summary>
    /// Parse a single JSONL line into a structured <see cref="Entry"/>.
    /// Returns <c>true</c> on success; <paramref name="entry"/> receives
    /// the tuple. <c>false</c> when the line isn't valid JSON OR when the
    /// root isn't a JSON object. Missing fields are tolerated —
    /// strings/objects default to null, numeric fields default to 0,
    /// boolean defaults to <c>false</c>.
    /// </summary>
    public static bool TryParseLine(string line, out Entry? entry)
    {
        entry = null;
        if (string.IsNullOrWhiteSpace(line)) return false;

        try
        {
            // A valid JSON array, number or string root yields null here and the line is treated
            // as corrupt.
            var root = JsonNode.Parse(line) as JsonObject;
            if (root is null) return false;

            // The short key wins; the long key is read only when the short one is absent or not a
            // string.
            var timestamp = ReadString(root, "ts")       ?? ReadString(root, "timestamp");
            var requestId = ReadString(root, "reqId")    ?? ReadString(root, "requestId");
            var tool      = ReadString(root, "tool");
            var durationMs = ReadLong(root, "durationMs");
            var success    = ReadBool(root, "success");
            // A nested object takes priority over the string-encoded field when both are present.
            var input      = ReadOrUnwrapObject(root, "input",  "inputJson");
            var result     = ReadOrUnwrapObject(root, "result", "resultJson");

            entry = new Entry(
                Timestamp: timestamp,
                RequestId: requestId,
                Tool: tool,
                DurationMs: durationMs,
                Success: success,
                Input: input,
                Result: result);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the first <see cref="Entry"/> in the list whose
    /// <see cref="Entry.Tool"/> matches <paramref name="toolName"/>
    /// (case-insensitive ordinal). If <paramref name="success"/> is
    /// non-null, only entries matching that success state are
    /// returned. Returns <c>null</c> if no match.
    /// </summary>
    public static Entry? FirstMatching(
        IEnumerable<Entry> entries,
        string toolName,
        bool? success = null)
    {
        foreach (var entry in entries)
        {
            // A null Tool matches only a null toolName.
            if (!string.Equals(entry.Tool, toolName, StringComparison.OrdinalIgnoreCase))
                continue;
            if (success.HasValue && entry.Success != success.Value)
                continue;
            return entry;
        }

        return null;
    }

    // -------------------------------------------------------------------
    // helpers
    // -------------------------------------------------------------------

    private static string? ReadString(JsonObject obj, string key)
    {
        if (!obj.TryGetPropertyValue(key, out var node)) return null;
        if (node is not JsonValue v) return null;
        // A number or boolean under a string key yields null rather than its text.
        return v.TryGetValue<string>(out var s) ? s : null;
    }

    private static long ReadLong(JsonObject obj, string key)
    {
        if (!obj.TryGetPropertyValue(key, out var node)) return 0;
        if (node is not JsonValue v) return 0;
        // Checked widest first; a fractional value such as 12.7 is truncated to 12 by the double
        // cast.
        if (v.TryGetValue<long>(out var l)) return l;
        if (v.TryGetValue<int>(out var i)) return i;
        if (v.TryGetValue<double>(out var d)) return (long)d;
        return 0;
    }

    private static bool ReadBool(JsonObject obj, string key)
    {
        if (!obj.TryGetPropertyValue(key, out var node)) return false;
        if (node is not JsonValue v) return false;
        // A string such as "true" is not accepted and reads as false.
        return v.TryGetValue<bool>(out var b) && b;
    }

    /// <summary>
    /// Accept either a native nested <see cref="JsonObject"/> at
    /// <paramref name="nestedKey"/> or a JSON-as-string at
    /// <paramref name="stringKey"/>. Returns <c>null</c> if neither shape
    /// is present, or if the string-key contents don't parse.
    /// </summary>
    private static JsonObject? ReadOrUnwrapObject(JsonObject obj, string nestedKey, string stringKey)
    {
        if (obj.TryGetPropertyValue(nestedKey, out var nested) && nested is JsonObject nestedObj)
            return nestedObj;

        if (obj.TryGetPropertyValue(stringKey, out var str) && str is JsonValue wrapV)
        {
            // A blank or non-string value at the string key yields null without attempting a
            // parse.
            if (wrapV.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s))
            {
                try
                {
                    // A string holding valid JSON that is not an object, such as "[1,2]", yields
                    // null.
                    return JsonNode.Parse(s) as JsonObject;
                }
                catch (JsonException)
                {
                    return null;
                }
            }
        }

        return null;
    }
}
