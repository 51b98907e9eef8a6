/*
 * Appends free-form diagnostic events, each with a local timestamp and an event name, as JSON
 * lines to a daily "vellafen-bridge" file in the audit reports folder. Any failure is noted
 * through AuditSinkFailure instead of thrown.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Vellafen.FeatureEngine.Audit;

public static class BuildDiagnostics
{
    private static readonly object _lock = new();
    private static readonly JsonSerializerOptions _opts = new() { WriteIndented = false };

    public static void Log(string evt, JsonObject? data = null)
    {
        try
        {
            var payload = new JsonObject
            {
                ["ts"] = AuditStamp.Moment(DateTimeOffset.Now),
                ["evt"] = evt,
            };
            // Each value is deep-cloned because a JsonNode can belong to only one parent, and the
            // caller's object keeps its own nodes. A data key named "ts" or "evt" overwrites the
            // built-in field.
            if (data is not null)
                foreach (var kv in data)
                    payload[kv.Key] = kv.Value?.DeepClone();

            // The date comes from the current time, not from any timestamp in the data.
            var filePath = FilePathFor(DateTimeOffset.Now);
            var line = payload.ToJsonString(_opts);
            // This lock is separate from AuditFileWriter's; the two classes write to different
            // files.
            lock (_lock)
            {
                var dir = Path.GetDirectoryName(filePath);
                if (dir != null && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                File.AppendAllText(filePath, line + Environment.NewLine);
            }
        }
        catch (Exception exception)
        {
            AuditSinkFailure.Note(nameof(BuildDiagnostics), exception);
        }
    }

    public static string FilePathFor(DateTimeOffset ts)
        => Path.Combine(AuditFileWriter.ReportsDirectory, $"vellafen-bridge-{AuditStamp.Day(ts)}.jsonl");
}
