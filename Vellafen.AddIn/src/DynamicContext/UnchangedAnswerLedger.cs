using System.Globalization;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Per-turn memory of what this conversation's document-answering calls have already said.
/// </summary>
/// <remarks>
/// The agent loop replays the whole conversation every round, and a tool's RESULT is part of
/// it — so a call answered once is answered for the rest of that turn. A repeat of an identical
/// call gets a note instead of a fresh read.
///
/// <para>
/// Keyed by tool, inputs, document, session, and revision. The active document handle fences
/// open/close/new lifecycle changes, while the revision fences edits. Nothing carries across
/// turns: SolidWorks answers reads live, so a fresh turn re-reads rather than trusting a stale
/// scene.
/// </para>
/// </remarks>
internal sealed class UnchangedAnswerLedger
{
    /// <summary>
    /// This is the result field the repeat note is carried under, so the model can spot a
    /// deduplicated answer.
    /// </summary>
    internal const string ResultField = "alreadyAnswered";

    // ASCII unit separator, cannot collide with anything a tool name, JSON object, or handle
    // contains.
    private const char FieldSeparator = '\x1f';

    /// <summary>
    /// The value is the step of the first answer, so a third identical call still points back to
    /// the original step.
    /// </summary>
    private readonly Dictionary<string, int> _answeredAtStep =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Only repeats are counted; a first answer does not increment this.
    /// </summary>
    private int _repeats;

    internal int Repeats => _repeats;

    /// <summary>
    /// Whether this tool's answer is held for the turn's length at all: it answers from the
    /// document and is not statically cacheable.
    /// </summary>
    internal static bool Watches(string toolName) =>
        AnswersFromTheDocument(toolName)
        && !AgentToolRegistry.IsStaticCacheable(toolName);

    /// <summary>
    /// True when the tool has no host side effect, does not change the model, reads the
    /// document, and runs on the UI thread.
    /// </summary>
    private static bool AnswersFromTheDocument(string toolName) =>
        !AgentToolRegistry.HasHostSideEffect(toolName)
        && !AgentToolRegistry.IsModelMutating(toolName)
        && !AgentToolRegistry.AnswersWithoutReadingTheDocument(toolName)
        && !AgentToolRegistry.IsOffUiThread(toolName);

    /// <summary>
    /// The text to speak in the call's place when it repeats one this turn already
    /// answered, and null when it has not — in which case it is recorded, so the next
    /// identical call is the one that gets the note.
    /// </summary>
    /// <param name="inputJson">The call's arguments exactly as the model supplied them.</param>
    /// <param name="docHandle">
    /// The stable SolidWorks document handle. Open, close, open-new, and new(-part) tools may
    /// reuse a visible ordinal while changing the COM target behind that ordinal.
    /// </param>
    /// <param name="chatEpoch">
    /// The accepted visible-conversation epoch, which separates explicit new-chat sessions
    /// even when they share the same SolidWorks document binding.
    /// </param>
    /// <param name="docRevision">The host document revision, so edits split answer identity.</param>
    /// <param name="step">
    /// The step the answer is given at, which a later repeat's note carries back.
    /// </param>
    internal string? NoteAnswerAndDescribeRepeat(string toolName, string inputJson,
        Guid docHandle, long chatEpoch, long docRevision, int step)
    {
        // The inputs are compared as raw JSON text, so the same arguments in a different key order
        // or spacing count as a new call. Only the tool name is lower-cased.
        var key = string.Join(FieldSeparator,
            toolName.ToLowerInvariant(), inputJson,
            docHandle.ToString("N"),
            chatEpoch.ToString(CultureInfo.InvariantCulture),
            docRevision.ToString(CultureInfo.InvariantCulture));

        // A first call is recorded and returns null so it runs normally; the ledger never stores
        // the answer itself, only the step it was given at.
        if (!_answeredAtStep.TryGetValue(key, out var earlierStep))
        {
            // Recording happens before the call runs, so a call that then fails still makes its
            // next identical repeat get the note.
            _answeredAtStep[key] = step;
            return null;
        }

        // Each repeat increments the count, so three identical calls give a count of 2.
        _repeats++;
        return $"You called {toolName} with these exact arguments at step {earlierStep} and nothing has changed "
            + "the model since, so this answer is identical to that one. Re-reading something this conversation already carries spends a whole round and re-bills the whole conversation for nothing.";
    }
}
