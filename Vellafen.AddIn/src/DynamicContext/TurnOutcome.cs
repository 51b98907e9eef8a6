using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// The verdict a chat turn produced, carried by the chat terminal to its caller.
/// </summary>
public sealed record TurnOutcome(string Transcript, TurnOutcomeKind Kind)
{
    /// <summary>
    /// Remembered puts this prefix in front of unverified and stopped turns, so memory can tell
    /// them apart from plain answers.
    /// </summary>
    public const string Marker = "[TURN OUTCOME]";

    /// <summary>The preface the model authored, when it travels apart from the host's facts.</summary>
    public string? Said { get; init; }

    /// <summary>The facts the host measured, joined after <see cref="Said"/> when present.</summary>
    public string? HostFacts { get; init; }

    /// <summary>A normal reply: nothing built, nothing claimed.</summary>
    public static TurnOutcome Answer(string transcript) => new(transcript, TurnOutcomeKind.Answer);

    /// <summary>
    /// A reply that is not an answer to a request, such as an attention the host produced
    /// itself.
    /// </summary>
    public static TurnOutcome Decision(string transcript) => new(transcript, TurnOutcomeKind.Decision);

    /// <summary>A turn the user stopped: no verification ran, so no verdict exists.</summary>
    public static TurnOutcome Stopped(string transcript) => new(transcript, TurnOutcomeKind.Stopped);

    /// <summary>
    /// The terminal verdict, where <paramref name="verified"/> is the closure's own
    /// measurement: false is unverified, and anything else that did not stop is an answer.
    /// </summary>
    public static TurnOutcome OfTheTerminal(string transcript, bool stopped, bool? verified) =>
        new(transcript, stopped ? TurnOutcomeKind.Stopped
            : verified == false ? TurnOutcomeKind.NotVerified : TurnOutcomeKind.Answer);

    /// <summary>
    /// A PERSISTED reply, judged the way its own turn was terminated, from the message's
    /// trimmed text and its recorded verification.
    /// </summary>
    public static TurnOutcome OfThePersisted(ChatMessage message, bool stopped) =>
        OfTheTerminal(message.Text.Trim(), stopped, message.Verified);

    /// <summary>
    /// The words the reader was shown: the preface the model authored and the facts the host
    /// measured, joined the way they reach the reader, or the transcript when no host facts exist.
    /// </summary>
    private string Spoken => HostFacts is { } facts
        ? ((Said ?? string.Empty) + "\n\n" + facts).Trim()
        : Transcript;

    /// <summary>
    /// What this turn is remembered as: the outcome marker, then the words the reader was
    /// shown — so memory can never claim the same turn stronger than the words it was verified by.
    /// </summary>
    public string Remembered => Kind switch
    {
        TurnOutcomeKind.NotVerified => $"{Marker} The host did not verify this turn's result. The user was told:\n{Spoken}",
        TurnOutcomeKind.Stopped => $"{Marker} The user stopped this turn. What they saw:\n{Spoken}",
        _ => Spoken,
    };
}
