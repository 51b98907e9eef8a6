/*
 * Plain data classes that describe one run trace: a report holds its spans, model rounds and a
 * context manifest, and the manifest lists where each prompt came from. The developer dump in
 * TraceDump serializes them with camelCase names and leaves out null properties, so a nullable
 * left at null vanishes from that output rather than showing as zero or false.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Vellafen.AddIn.Core.Observability
{
    /// <summary>One harness span as sent to the backend's trace ingest.</summary>
    public sealed class TraceSpanPayload
    {
        public string Id { get; set; }
        /// <summary>
        /// Defaults to "tool", so a span built without a name still carries one.
        /// </summary>
        public string Name { get; set; } = "tool";
        /// <summary>
        /// A span counts as successful unless its producer sets this to false.
        /// </summary>
        public bool Success { get; set; } = true;
        public string Input { get; set; }
        public string Output { get; set; }
        public string ErrorMessage { get; set; }
        public long StartMs { get; set; }
        public long EndMs { get; set; }
        /// <summary>
        /// Null means the span is not tied to a step, and the dump leaves the field out.
        /// </summary>
        public int? StepIndex { get; set; }
        public string Category { get; set; }
    }

    /// <summary>One model-provider round as sent to the backend's trace ingest.</summary>
    public sealed class TraceModelRoundPayload
    {
        public string Id { get; set; }
        public string Model { get; set; }
        public bool Success { get; set; } = true;
        public string Phase { get; set; }
        public int Step { get; set; }
        public long StartMs { get; set; }
        public long EndMs { get; set; }
        /// <summary>
        /// These token and cache counts are nullable so that "not reported" (null) stays distinct
        /// from a reported zero.
        /// </summary>
        public int? InputTokens { get; set; }
        public int? OutputTokens { get; set; }
        public int? CacheRead { get; set; }
        public int? CacheWrite { get; set; }
        public string StopReason { get; set; }
        public string Hop { get; set; }
        public string Effort { get; set; }
        public string Outcome { get; set; }
        public string ErrorMessage { get; set; }
        public int WireAttempts { get; set; }
        /// <summary>
        /// Holds only the wire attempts that failed. A null list is left out of the dump.
        /// </summary>
        public System.Collections.Generic.List<TraceRoundAttemptPayload> FailedAttempts { get; set; }
        public string AssistantText { get; set; }
    }

    /// <summary>One failed wire attempt inside a model round.</summary>
    public sealed class TraceRoundAttemptPayload
    {
        public int Attempt { get; set; }
        public int? Status { get; set; }
        /// <summary>
        /// Defaults to an empty string rather than null, so the dump writes this field even though
        /// it drops nulls.
        /// </summary>
        public string Failure { get; set; } = "";
        public long ElapsedMs { get; set; }
        public long WaitedMs { get; set; }
    }

    /// <summary>The run report as sent to the backend's trace ingest.</summary>
    public sealed class TraceReportPayload
    {
        /// <summary>
        /// The report and the context manifest each carry their own schema version, and both
        /// default to 2.
        /// </summary>
        public int SchemaVersion { get; set; } = 2;
        /// <summary>
        /// Defaults to empty, and TraceDump.TryWrite skips any report whose TraceId is blank. For
        /// example, a report with StartMs 1700 and TraceId "abc" is written as trace-1700-abc.json.
        /// </summary>
        public string TraceId { get; set; } = "";
        public string ChatId { get; set; }
        public string Mode { get; set; }
        public string Input { get; set; }
        public string TurnContext { get; set; }
        public string Output { get; set; }
        public string Outcome { get; set; }
        public int TotalSteps { get; set; }
        public long DurationMs { get; set; }
        public long StartMs { get; set; }
        public System.Collections.Generic.List<string> Plan { get; set; }
        public System.Collections.Generic.List<string> Nudges { get; set; }
        public ContextManifestPayload Context { get; set; }
        public bool Improvised { get; set; }
        public bool SpansOnly { get; set; }
        /// <summary>
        /// Spans and ModelRounds start as empty lists, so producers can add to them without a null
        /// check. An empty list is still written as [] in the dump.
        /// </summary>
        public System.Collections.Generic.List<TraceSpanPayload> Spans { get; set; } = new();
        public System.Collections.Generic.List<TraceModelRoundPayload> ModelRounds { get; set; } = new();
        /// <summary>
        /// Null when the run was not scored.
        /// </summary>
        public double? Score { get; set; }
        public string ScoreName { get; set; }
        public string ScoreComment { get; set; }
    }

    /// <summary>What context the turn injected, and the shape of its invocation.</summary>
    public sealed class ContextManifestPayload
    {
        public int SchemaVersion { get; set; } = 2;
        public string DocType { get; set; }
        public int? ApiTargetYear { get; set; }
        /// <summary>
        /// These flags are nullable so that "unknown" stays distinct from an explicit false.
        /// </summary>
        public bool? WebSearchEnabled { get; set; }
        public bool? RagUsed { get; set; }
        public string ModelId { get; set; }
        public System.Collections.Generic.List<string> ToolsOffered { get; set; }
        public string EffectiveMode { get; set; }
        public string Release { get; set; }
        public string PluginVersion { get; set; }
        public string BuildCommit { get; set; }
        public string Provider { get; set; }
        public System.Collections.Generic.List<PromptProvenancePayload> Prompts { get; set; }
    }

    /// <summary>
    /// Provenance of one prompt. Its defaults describe a local fallback until the producer records
    /// a different source or cache status.
    /// </summary>
    public sealed class PromptProvenancePayload
    {
        public string Name { get; set; } = "";
        public string Source { get; set; } = "local";
        public int? Version { get; set; }
        public string Label { get; set; }
        public string CacheStatus { get; set; } = "fallback";
    }
}
