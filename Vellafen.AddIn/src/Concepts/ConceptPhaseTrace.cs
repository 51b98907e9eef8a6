using System.Globalization;
using Vellafen.AddIn.Core.Api;
using Vellafen.AddIn.Core.Usage;

namespace Vellafen.AddIn.Core.Concepts;

/// <summary>
/// What the concepts phase did and when, on the trace a chat turn already writes: when the pick could be made and
/// when the cards showed, spans on the same clock as the turn's other steps.
/// </summary>
internal static class ConceptPhaseTrace
{
    /// <summary>The span the gallery phase is recorded under. One name, so the usage log and the report agree.</summary>
    public const string SpanName = "concept_design";

    /// <summary>The category the span is recorded under.</summary>
    private const string Category = "concepts";

    /// <summary>Written when a moment was never reached, so "not reached" reads as such rather than as a gap in the trace.</summary>
    private const string NotReached = "none";

    /// <summary>
    /// The cards came back and stay on screen for the user's pick. The span closes here rather than at the pick, so
    /// the user's own thinking time is not blamed on the service.
    /// </summary>
    public static void Presented(AgentTraceContext? trace, string? brief, ConceptCardsOnScreen arrived, long startMs) =>
        End(trace, brief, $"{arrived.Cards.Count} design concepts presented, {arrived.Cards.Count(concept => concept.ImageDataUrl is not null)} with a render; " +
            $"{Arrival(arrived)}; awaiting the user's pick.", null, startMs);

    /// <summary>
    /// A null failure still writes a failed span, with the failed reason standing in for both the
    /// summary's reason and the error text.
    /// </summary>
    public static void Failed(AgentTraceContext? trace, string? brief, ConceptFailure? failure, ConceptCardsOnScreen arrived, long startMs) =>
        End(trace, brief, $"No design concepts ({failure?.Reason ?? ConceptFailureReasons.Failed}); {Arrival(arrived)}.",
            error: failure?.Diagnostic ?? ConceptFailureReasons.Failed, startMs);

    /// <summary>Cancelled is its own outcome for the same reason the turn's own cancellation is not a failure.</summary>
    public static void Cancelled(AgentTraceContext? trace, string? brief, ConceptCardsOnScreen arrived, long startMs) =>
        End(trace, brief, $"The concept phase was cancelled; {Arrival(arrived)}.", error: "cancelled", startMs);

    /// <summary>
    /// Each moment is measured from the landing's own start, e.g. "first card 420 ms, first render
    /// none, set landed 3100 ms".
    /// </summary>
    private static string Arrival(ConceptCardsOnScreen arrived) =>
        $"first card {Elapsed(arrived.FirstCardMs)}, first render {Elapsed(arrived.FirstRenderMs)}, " +
        $"set landed {Elapsed(arrived.LandedMs)}";

    /// <summary>
    /// Invariant culture keeps the digits free of locale group separators, so the log parses the
    /// same on every machine.
    /// </summary>
    private static string Elapsed(long? ms) => ms?.ToString(CultureInfo.InvariantCulture) is { } text ? text + " ms" : NotReached;

    private static void End(AgentTraceContext? trace, string? brief, string summary, string? error, long startMs)
    {
        // Without a trace there is no span to close and no summary to set; the phase runs untraced
        // rather than failing.
        if (trace is null) return;
        // Success is read from a null error, so only the presented outcome records a successful
        // span; cancelled and failed both pass error text.
        trace.AddSpan(SpanName, brief, summary, error is null, error, startMs, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), trace.CurrentStep, Category);
        trace.SetResultSummary(summary);
    }
}
