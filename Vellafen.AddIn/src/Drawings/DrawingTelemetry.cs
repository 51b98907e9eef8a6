/*
 * Records drawing-pipeline stages as telemetry events tagged with the current run id. BeginRun
 * starts a run and emits run_start. Emit sends each stage to the cloud channel with scrubbed,
 * capped data, and when debug logs are on it also appends an unscrubbed, size-bounded copy to a
 * daily JSON-lines file. Measure wraps a stage in a disposable timer that emits it once with its
 * elapsed time. A shared lock guards run id changes and file appends, and every failure is
 * swallowed so telemetry cannot break the caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.Json.Serialization;
using System.Threading;
using Vellafen.AddIn.Core.Telemetry;
using Vellafen.AddIn.Utils;
using Vellafen.FeatureEngine.Audit;
using JetBrains.Annotations;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using JsonSerializer = Newtonsoft.Json.JsonSerializer;

namespace Vellafen.AddIn.Core.Drawings
{
    internal static class DrawingTelemetry
    {
        private static readonly object Gate = new();
        /// <summary>
        /// Read without the lock in Emit and MirrorLocally, so an event racing a BeginRun may carry
        /// either id.
        /// </summary>
        private static string _runId = NewRunId();

        private static readonly JsonSerializerSettings JsonSettings = new()
        {
            NullValueHandling = NullValueHandling.Ignore,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            DateFormatHandling = DateFormatHandling.IsoDateFormat,
            ContractResolver = SystemTextJsonIgnoreResolver.Instance,
        };

        /// <summary>
        /// Serialized payloads longer than this are replaced by a truncated stub; for a 100000-char
        /// payload the stub holds length 100000 and the first 80000 chars as a string.
        /// </summary>
        private const int MaxPayloadChars = 80000;
        private const int RunIdChars = 12;
        private const string MirrorFilePrefix = "vellafen-drawing-";
        private const string MirrorFileExtension = ".jsonl";
        private const string MirrorDateFormat = "yyyy-MM-dd";
        private const string TimestampFormat = "o";
        /// <summary>
        /// Reaching one of these stages pushes queued telemetry out in the background.
        /// </summary>
        private static readonly string[] TerminalStages =
        {
            "qa",
            "refine_done",
            "batch_done",
        };

        public static string BeginRun(string trigger, string? modelPath = null,
            string? drawingPath = null)
        {
            lock (Gate)
            {
                _runId = NewRunId();
            }

            // Paths are redacted before they leave the process; empty paths are sent as null,
            // which the serializer settings then drop.
            Emit("run_start", new
            {
                trigger,
                modelPath = string.IsNullOrEmpty(modelPath) ? null : TelemetryRedaction.RedactPath(modelPath),
                drawingPath = string.IsNullOrEmpty(drawingPath) ? null : TelemetryRedaction.RedactPath(drawingPath),
            });
            return _runId;
        }

        public static void Emit(string stage, object? data, string? message = null, long? elapsedMs = null)
        {
            try
            {
                // The cloud copy is scrubbed of customer text; the local mirror below keeps the
                // raw data, bounded only in size.
                VellafenTelemetry.Emit("drawing_ops", TelemetryLevel.Info, message,
                    new { runId = _runId, stage, elapsedMs, data = ScrubForCloud(data) });

                MirrorLocally(stage, new { runId = _runId, stage, elapsedMs, data = Bound(data) });

                if (Array.IndexOf(TerminalStages, stage) >= 0)
                    VellafenTelemetry.FlushInBackground();
            }
            catch
            {
            }
        }

        public static StageMeasurement Measure(string stage) => new(stage);

        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, and the first 12 become the run id.
        /// </summary>
        internal static string NewRunId() => Guid.NewGuid().ToString("N")[..RunIdChars];

        internal static object? ScrubForCloud(object? data)
        {
            if (data == null) return null;

            try
            {
                return Cap(DrawingTelemetryRedaction.Scrub(
                    JToken.FromObject(data, JsonSerializer.Create(JsonSettings)))?.ToString(Formatting.None) ?? "null");
            }
            catch
            {
                // Any serialization or scrub failure sends a literal null rather than throwing.
                return new JRaw("null");
            }
        }

        private static object Cap(string json)
        {
            return json.Length <= MaxPayloadChars
                ? new JRaw(json)
                : new { truncated = true, length = json.Length, head = json[..MaxPayloadChars] };
        }

        private static object? Bound(object? data)
        {
            if (data == null) return null;

            string json;
            try
            {
                json = JsonConvert.SerializeObject(data, JsonSettings);
            }
            catch (Exception ex)
            {
                // On failure only the data's type name and the exception's type name are logged.
                return new { type = data.GetType().Name, error = ex.GetType().Name };
            }

            return json.Length <= MaxPayloadChars
                ? new JRaw(json)
                : (object)new { truncated = true, length = json.Length, head = json[..MaxPayloadChars] };
        }

        private static void MirrorLocally(string stage, object payload)
        {
            if (!VellafenRuntimeMode.DebugLogsEnabled) return;

            try
            {
                var dir = AuditFileWriter.ReportsDirectory;
                Directory.CreateDirectory(dir);
                // There is one file per UTC day, named with its yyyy-MM-dd date, so a run that
                // crosses midnight spans two files.
                var path = Path.Combine(dir,
                    MirrorFilePrefix + DateTime.UtcNow.ToString(MirrorDateFormat) + MirrorFileExtension);
                var line = JsonConvert.SerializeObject(new { at = DateTimeOffset.UtcNow.ToString(TimestampFormat), runId = _runId, stage, payload }, JsonSettings);
                lock (Gate)
                {
                    // The lock keeps concurrent emitters from interleaving partial lines.
                    File.AppendAllText(path, line + Environment.NewLine);
                }
            }
            catch
            {
            }
        }

        internal sealed class StageMeasurement : IDisposable
        {
            private readonly string _stage;
            private readonly Stopwatch _stopwatch;
            private int _emitted;

            internal StageMeasurement(string stage)
            {
                _stage = stage;
                _stopwatch = Stopwatch.StartNew();
            }

            /// <summary>
            /// Set this before disposal, because the value present at Dispose is what gets emitted.
            /// </summary>
            public object? Payload { get; set; }

            public void Dispose()
            {
                // Exchange makes disposal idempotent: only the first Dispose emits, even if it is
                // called twice or from two threads.
                if (Interlocked.Exchange(ref _emitted, 1) != 0) return;
                _stopwatch.Stop();
                Emit(_stage, Payload, elapsedMs: _stopwatch.ElapsedMilliseconds);
            }
        }

        [UsedImplicitly]
        private sealed class SystemTextJsonIgnoreResolver : DefaultContractResolver
        {
            internal static readonly SystemTextJsonIgnoreResolver Instance = new();

            /// <summary>
            /// Lets Newtonsoft honour System.Text.Json [JsonIgnore] on shared types, but only its
            /// Always condition; other conditions leave the property serialized.
            /// </summary>
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                var ignore = member.GetCustomAttribute<System.Text.Json.Serialization.JsonIgnoreAttribute>(inherit: true);
                if (ignore is { Condition: JsonIgnoreCondition.Always })
                    property.Ignored = true;
                return property;
            }
        }
    }
}
