/*
 * Turns each OperationAuditEntry into one compact JSON line and appends it to a JSON-lines file,
 * either a fixed file chosen at construction or one file per local day. BuildReadableLine builds
 * the row for both uses. It holds the timestamp, request id, tool, duration, success flag, an
 * optional trace id, a one-line human summary, and the parsed input and result. BuildJsonLine
 * returns the same row for cloud use, with string values passed through LogRedactor.Scrub and long
 * "...Pid" strings replaced by a size marker. Payloads that are not JSON objects are kept as plain
 * strings. Write failures are counted through AuditSinkFailure instead of thrown.
 */
using System;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Vellafen.Shared;

namespace Vellafen.FeatureEngine.Audit;

public class AuditFileWriter : IOperationAuditSink
{
    /// <summary>
    /// Static, so every instance in the process takes the same lock; two writers aimed at one file
    /// cannot interleave lines, at the cost of also serialising writers that use different files.
    /// </summary>
    private static readonly object _lock = new();
    /// <summary>
    /// Stands in for a long "...Pid" string that does not decode as base64, so the raw text never
    /// reaches the row.
    /// </summary>
    private const string NotABinaryHandle = "[not base64]";
    public const string FileStem = "vellafen-build";
    private const string ReportsFolder = "reports";
    /// <summary>
    /// Indentation stays off because each entry must fit on one physical line of the .jsonl file.
    /// </summary>
    private static readonly JsonSerializerOptions _writeOpts = new() { WriteIndented = false };

    private readonly string _directory;
    /// <summary>
    /// When null, BuildFilePath derives a daily name; when set, every entry goes to this one file.
    /// </summary>
    private readonly string? _fileName;

    /// <summary>
    /// The line is built outside the lock, so only directory creation and the append itself are
    /// serialised.
    /// </summary>
    public void Append(OperationAuditEntry entry)
    {
        try
        {
            // A path chosen at construction wins. Otherwise the file rolls over by local day, for
            // example vellafen-build-2024-05-01.jsonl.
            string path = BuildFilePath(entry.Timestamp);
            string line = BuildReadableLine(entry);

            lock (_lock)
            {
                // Checked on every append, so a reports folder deleted between writes is recreated
                // instead of failing.
                EnsureDirectory(path);
                File.AppendAllText(path, line + Environment.NewLine);
            }
        }
        catch (Exception exception)
        {
            // The mutation already happened and the reply is already
            // settled — a disk that is full or locked frees no SolidWorks
            // operation by failing this, and refusing to say so is how an
            // audit defect ends up looking like a lost edit.
            AuditSinkFailure.Note(entry.Tool, exception);
        }
    }

    /// <summary>
    /// Produces the cloud form of the row without touching any file; the caller decides where it
    /// goes.
    /// </summary>
    public static string BuildJsonLine(OperationAuditEntry entry)
    {
        return BuildReadableLine(entry, redactForCloud: true);
    }

    /// <summary>
    /// The local file keeps unscrubbed strings; only the facePid handle is always reduced.
    /// </summary>
    private static string BuildReadableLine(OperationAuditEntry entry, bool redactForCloud = false)
    {
        var row = new JsonObject
        {
            ["ts"] = AuditStamp.Moment(entry.Timestamp),
            ["reqId"] = entry.RequestId,
            ["tool"] = entry.Tool,
            ["durationMs"] = entry.DurationMs,
            ["success"] = entry.Success,
        };

        var traceId = AuditTraceCorrelation.CurrentTraceId();
        // Null or empty ids from the resolver leave the key out entirely instead of writing an
        // empty traceId.
        if (traceId is { Length: > 0 })
            row["traceId"] = traceId;

        var input = TryParseObject(entry.InputJson);
        if (input is not null)
        {
            // Omit raw sw pointer IDs
            RedactBinaryField(input, "facePid");

            // The summary is built before cloud scrubbing so it reads the unscrubbed values, and is
            // then scrubbed itself when redacting for cloud.
            var summary = BuildSummary(entry.Tool, input, TryParseObject(entry.ResultJson), entry.Success);
            row["summary"] = redactForCloud ? LogRedactor.Scrub(summary) : summary;
            if (redactForCloud) RedactForCloud(input);
            row["input"] = input;
        }
        else
        {
            // Covers blank input, malformed text, and valid JSON that is not an object such as an
            // array, so the row still shows what was sent.
            row["input"] = UnparseablePayload(entry.InputJson, redactForCloud);
        }

        // Parsed again here instead of reusing the copy given to BuildSummary, so the node
        // attached to the row is a separate one. The result is kept even when the input could not
        // be parsed.
        var result = TryParseObject(entry.ResultJson);
        if (result is not null && redactForCloud) RedactForCloud(result);
        row["result"] = result is not null ? result : UnparseablePayload(entry.ResultJson, redactForCloud);

        return row.ToJsonString(_writeOpts);
    }

    private static JsonNode? UnparseablePayload(string payload, bool redactForCloud)
        => JsonValue.Create(redactForCloud ? LogRedactor.Scrub(payload) : payload);

    /// <summary>
    /// Walks objects and arrays recursively and rewrites string values in place. Numbers, booleans
    /// and nulls are left as they are.
    /// </summary>
    private static void RedactForCloud(JsonNode node)
    {
        if (node is JsonObject obj)
        {
            // Keys are copied to a list first because assigning obj[key] while enumerating the
            // object would change the collection being walked.
            foreach (var key in obj.Select(kv => kv.Key).ToList())
            {
                var val = obj[key];
                if (val is JsonValue jv && jv.TryGetValue<string>(out var s))
                {
                    // A key such as "facePid" or "edgePID" matches case-insensitively and gets the
                    // byte-count marker instead of text scrubbing.
                    if (key.EndsWith("Pid", StringComparison.OrdinalIgnoreCase))
                        RedactBinaryField(obj, key);
                    else
                        obj[key] = LogRedactor.Scrub(s);
                }
                else if (val is not null)
                {
                    RedactForCloud(val);
                }
            }
        }
        else if (node is JsonArray arr)
        {
            for (int i = 0; i < arr.Count; i++)
            {
                var item = arr[i];
                // Array elements have no key of their own, so every string element is scrubbed and
                // none gets the Pid treatment.
                if (item is JsonValue jv && jv.TryGetValue<string>(out var s))
                    arr[i] = LogRedactor.Scrub(s);
                else if (item is not null)
                    RedactForCloud(item);
            }
        }
    }

    // ---------------------------------------------------------------------
    //  Human-readable summary
    // ---------------------------------------------------------------------
    private static string BuildSummary(string tool, JsonObject input, JsonObject? result, bool success)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append(success ? "✓" : "✗");
        sb.Append(" ");

        switch (tool)
        {
            case "create_hole_wizard":
                Append(sb, input, "holeFamily");
                AppendSep(sb);
                Append(sb, input, "size");
                AppendSep(sb);
                // A missing endCondition counts as blind. Any value other than "Blind", in any
                // letter case, is shown as thru-all.
                if ((GetString(input, "endCondition") ?? "blind").Equals("Blind", StringComparison.OrdinalIgnoreCase))
                {
                    sb.Append("blind ");
                    Append(sb, input, "depth");
                    sb.Append("m");
                }
                else
                {
                    sb.Append("thru-all");
                }
                AppendSep(sb);
                var face = GetString(input, "facePid") ?? "";
                // Reads facePid after the earlier redaction, so a long handle shows the first 8
                // characters of its marker, such as "[18 byte". The ellipsis is added even when
                // nothing was cut.
                sb.Append("face=[").Append(face.Length > 8 ? face[..8] : face).Append("…]");
                break;
            case "edit_fillet":
                Append(sb, input, "featureName");
                AppendSep(sb);
                Append(sb, input, "radius");
                sb.Append("m");
                break;
            case "edit_hole_batch" or "edit_fillet_batch":
                // Counts appear only when the result has both totalAttempted and succeeded. With 5
                // attempted, 3 succeeded and 2 failed, the text is "3/5 holes (2 failed) | ". A
                // missing "failed" value counts as "0" and adds no suffix.
                if (result is not null && result.TryGetPropertyValue("totalAttempted", out _)
                                       && result.TryGetPropertyValue("succeeded", out _))
                {
                    var total = GetString(result, "totalAttempted") ?? "?";
                    var ok = GetString(result, "succeeded") ?? "?";
                    var fail = GetString(result, "failed") ?? "0";
                    sb.Append(ok + "/" + total + " " + (tool == "edit_hole_batch" ? "holes" : "fillets"));
                    if (!string.Equals(fail, "0")) sb.Append($" ({fail} failed)");
                    AppendSep(sb);
                }
                var filter = GetString(input, "nameFilter");
                if (filter is not null)
                {
                    sb.Append("filter=");
                    sb.Append(filter);
                    AppendSep(sb);
                }
                AppendBatchTarget(sb, input, tool);
                break;
            case "create_circular_pattern":
                Append(sb, input, "seedFeatureName");
                AppendSep(sb);
                Append(sb, input, "axisName");
                AppendSep(sb);
                sb.Append("n=");
                Append(sb, input, "count");
                break;
            case "edit_extrude":
                Append(sb, input, "featureName");
                AppendSep(sb);
                // The first key present wins, in the order depthMm, then depth, then height.
                var heightMm = GetString(input, "depthMm") ?? GetString(input, "depth") ?? GetString(input, "height");
                if (heightMm is not null)
                {
                    sb.Append(heightMm);
                    sb.Append("mm");
                }
                var dir = GetString(input, "direction");
                if (dir is not null)
                {
                    AppendSep(sb);
                    sb.Append(dir);
                }
                break;
            case "set_dimension":
            {
                Append(sb, input, "dimensionName");
                AppendSep(sb);
                var ownerMm = GetString(input, "valueMm");
                var ownerM = GetString(input, "valueMeters");
                // valueMm takes precedence; valueMeters is shown only when no millimetre value is
                // given.
                if (ownerMm is not null)
                {
                    sb.Append(ownerMm);
                    sb.Append("mm");
                }
                else if (ownerM is not null)
                {
                    sb.Append(ownerM);
                    sb.Append("m");
                }
                var scope = GetString(input, "featureScope");
                if (scope is not null)
                {
                    AppendSep(sb);
                    sb.Append("scope=");
                    sb.Append(scope);
                }
                break;
            }
            case "sketch_set_dimension":
            {
                Append(sb, input, "sketchName");
                AppendSep(sb);
                var sketchDimension = GetString(input, "dimensionName");
                if (sketchDimension is not null)
                {
                    sb.Append(sketchDimension);
                    AppendSep(sb);
                }
                var scMm = GetString(input, "valueMm");
                var scM = GetString(input, "valueMeters");
                if (scMm is not null)
                {
                    sb.Append(scMm);
                    sb.Append("mm");
                }
                else if (scM is not null)
                {
                    sb.Append(scM);
                    sb.Append("m");
                }
                var orientation = GetString(input, "orientation");
                if (orientation is not null)
                {
                    AppendSep(sb);
                    sb.Append(orientation);
                }
                break;
            }
            default:
                sb.Append(tool);
                break;
        }
        return sb.ToString();
    }

    private static void AppendSep(System.Text.StringBuilder sb) => sb.Append(" | ");

    private static void Append(System.Text.StringBuilder sb, JsonObject obj, string key)
    {
        var v = GetString(obj, key);
        if (v is not null) sb.Append(v);
    }

    /// <summary>
    /// Turns a scalar property into text. It returns null when the key is missing or the node is an
    /// object or array. Numbers use the invariant culture, so 0.5 prints as "0.5" even on a
    /// comma-decimal machine.
    /// </summary>
    private static string? GetString(JsonObject obj, string key)
    {
        if (!obj.TryGetPropertyValue(key, out var v) || v is not JsonValue jv) return null;
        if (jv.TryGetValue<string>(out var s)) return s;
        if (jv.TryGetValue<double>(out var d)) return d.ToString(CultureInfo.InvariantCulture);
        if (jv.TryGetValue<long>(out var l)) return l.ToString(CultureInfo.InvariantCulture);
        if (jv.TryGetValue<int>(out var i)) return i.ToString(CultureInfo.InvariantCulture);
        if (jv.TryGetValue<bool>(out var b)) return b ? "true" : "false";
        // Fallback: raw JSON value is already unquoted for simple types;
        // handle the edge case of a quoted string that wasn't extracted.
        var raw = jv.ToJsonString();
        // Strips surrounding quotes if the value serialises as a quoted string, and otherwise
        // returns the raw JSON text.
        return raw.Length >= 2 && raw[0] == '"' && raw[^1] == '"'
            ? raw[1..^1]
            : raw;
    }

    /// <summary>
    /// Leaves values alone unless they are strings of 20 or more characters. A 24-character base64
    /// string without padding decodes to 18 bytes and becomes "[18 bytes]".
    /// </summary>
    private static void RedactBinaryField(JsonObject obj, string key)
    {
        if (!obj.TryGetPropertyValue(key, out var node) || node is not JsonValue jv) return;
        if (!jv.TryGetValue<string>(out var s) || string.IsNullOrEmpty(s) || s.Length < 20) return;
        try
        {
            var bytes = Convert.FromBase64String(s);
            obj[key] = $"[{bytes.Length} bytes]";
        }
        catch (FormatException)
        {
            obj[key] = NotABinaryHandle;
        }
    }

    /// <summary>
    /// Returns null for blank text, malformed JSON, and valid JSON whose root is not an object, so
    /// callers treat all three the same way.
    /// </summary>
    private static JsonObject? TryParseObject(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;

        try
        {
            return JsonNode.Parse(json) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Appends only the first change it finds, checking the percent and scale keys, then deltaMm,
    /// diameterMm (prefixed with Ø), radiusMm, and finally radius in metres. For example,
    /// {"increaseByPercent":10,"deltaMm":2} appends "increaseByPercent=10". When none is present,
    /// the batch tools get "per-item".
    /// </summary>
    private static void AppendBatchTarget(System.Text.StringBuilder sb, JsonObject input, string tool)
    {
        // Batch row repeats one change; show it once — the value lives on each item row.
        string[] changes = ["reduceByPercent", "increaseByPercent", "percentDelta", "scaleBy"];
        foreach (var name in changes)
        {
            var value = GetString(input, name);
            if (value is { Length: > 0 })
            {
                sb.Append(name).Append('=').Append(value);
                return;
            }
        }

        var deltaMm = GetString(input, "deltaMm");
        if (deltaMm is { Length: > 0 })
        {
            sb.Append(deltaMm).Append("mm delta");
            return;
        }

        var diameterMm = GetString(input, "diameterMm");
        if (diameterMm is { Length: > 0 })
        {
            sb.Append("\u00D8").Append(diameterMm).Append("mm");
            return;
        }

        var radiusMm = GetString(input, "radiusMm");
        if (radiusMm is { Length: > 0 })
        {
            sb.Append(radiusMm).Append("mm");
            return;
        }

        var radiusM = GetString(input, "radius");
        if (radiusM is { Length: > 0 })
        {
            sb.Append(radiusM).Append('m');
            return;
        }

        if (tool == "edit_hole_batch" || tool == "edit_fillet_batch")
            sb.Append("per-item");
    }

    /// <summary>
    /// Default folder for daily audit files, also used by BuildDiagnostics for its own files.
    /// </summary>
    public static string ReportsDirectory
        => VellafenFolders.Current.Transient(ReportsFolder);

    public AuditFileWriter(string? directory = null, string? fileName = null)
    {
        // The default folder is read once, here, not on each append.
        _directory = directory ?? ReportsDirectory;
        _fileName = fileName;
    }

    /// <summary>
    /// Splits a full path so that every entry goes to that exact file with no daily rollover.
    /// </summary>
    public static AuditFileWriter WritingTo(string filePath)
        => new(Path.GetDirectoryName(filePath)!, Path.GetFileName(filePath));

    /// <summary>
    /// The day comes from the entry's timestamp in local time, not from the moment of writing. An
    /// entry stamped 23:30 UTC on a machine at UTC+2 therefore lands in the next day's file.
    /// </summary>
    protected virtual string BuildFilePath(DateTimeOffset ts)
    {
        return Path.Combine(_directory, _fileName ?? $"vellafen-build-{AuditStamp.Day(ts)}.jsonl");
    }

    private static void EnsureDirectory(string filePath)
    {
        var dir = Path.GetDirectoryName(filePath);
        // A bare file name has an empty directory part, so nothing is created and the file
        // resolves against the working directory.
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);
    }
}
