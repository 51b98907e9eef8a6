using System.Text.RegularExpressions;
using Vellafen.AddIn.Core.Concepts;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// What a <c>[RUN_IN_AGENT]</c> printed in a reply did the moment it was printed.
/// </summary>
/// <param name="Text">
/// The reply with every complete and near-miss form of the marker removed.
/// </param>
/// <param name="Proposed">
/// <see langword="true"/> when the complete marker appeared in the reply — bare, in backticks,
/// or with a colon-qualified note between the brackets.
/// </param>
public readonly record struct HandoffMarkerText(string Text, bool Proposed);

/// <summary>Detects and strips the marker with which a reply proposes handing work to Agent mode.</summary>
public static class ModeHandoff
{
    /// <summary>
    /// The form the conversational prompts permit. Shared so that what the model is told to
    /// emit and what is stripped can never drift apart.
    /// </summary>
    public const string Marker = "[RUN_IN_AGENT]";

    /// <summary>
    /// The tag a surface stamps so a queued response can be replayed in the mode that ran it.
    /// </summary>
    public const string PayloadKey = "handoffMode";

    /// <summary>
    /// The key a surface sets when the model proposed a change.
    /// </summary>
    public const string ProposedPayloadKey = "handoffProposed";

    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    // The complete marker, optionally in a code span and optionally carrying a colon-qualified
    // note, together with the whitespace that follows it. A doubled bracket is not this form.
    private static readonly Regex MarkerRegex = new(
        @"`*(?<!\[)\[RUN_IN_AGENT" +
        @"(?:[ \t]*:[^\]\r\n]*)?" +
        @"\](?!\])`*[ \t]*",
        Options);

    // The spellings the model writes instead of the marker: spaces, dashes or underscores
    // between the words, a trailing MODE, doubled brackets, parentheses or no brackets at all.
    private static readonly Regex NearMissRegex = new(
        @"`*(?:\[{1,2}[ \t]*RUN[_\- ]?IN[_\- ]?AGENT(?:[_\- ]?MODE)?[ \t]*\]{1,2}" +
        @"|[\(\[]?\bRUN[_\-]IN[_\-]AGENT(?:[_\-]MODE)?\b[\)\]]?)`*[ \t]*",
        Options);

    /// <summary>
    /// Removes every form of the marker from the reply and reports whether the model proposed
    /// the complete one.
    /// </summary>
    public static HandoffMarkerText Take(string text)
    {
        string reply = text ?? string.Empty;
        if (reply.Length == 0)
        {
            return new HandoffMarkerText(string.Empty, false);
        }

        // The complete marker is taken first, so that only it counts as a proposal; the
        // near-miss forms are stripped from what remains.
        string pill = MarkerRegex.Replace(reply, string.Empty);
        string stripped = NearMissRegex.Replace(pill, string.Empty);
        return new HandoffMarkerText(stripped, pill.Length != reply.Length);
    }

    /// <summary>Removes every form of the marker, leaving the rest of the reply intact.</summary>
    public static string Strip(string text) => Take(text).Text;

    /// <summary>Whether this read-only turn ended on work that Agent mode could carry out.</summary>
    public static bool OffersAgent(TurnExecutionPolicy policy, AgentOutcome outcome)
        => (policy?.IsEffectivelyReadOnly ?? false)
            && outcome is AnswerOutcome or NativeToolOutcome or MacroOutcome
            && !outcome.ModelChangeSucceeded
            && HasActionToHandOff(outcome);

    /// <summary>
    /// Tags a queued response payload with the mode that owns model changes when the turn
    /// offers the agent.
    /// </summary>
    public static void StampOffer(
        Newtonsoft.Json.Linq.JObject payload,
        TurnExecutionPolicy policy,
        AgentOutcome outcome)
    {
        if (OffersAgent(policy, outcome))
        {
            Stamp(payload, ModeOwnership.OwnerOf(RequestedWork.ModelChange));
        }
    }

    /// <summary>Tags a queued response payload with the mode that produced it.</summary>
    public static void Stamp(Newtonsoft.Json.Linq.JObject payload, string mode)
    {
        // A null mode leaves the payload untouched, so an earlier stamp is not overwritten with
        // null.
        if (mode is not null)
        {
            payload[PayloadKey] = mode;
        }
    }

    private static bool HasActionToHandOff(AgentOutcome outcome)
        => outcome.ModelProposedHandoff
           || outcome.ModelChangeAttempted
           || outcome is MacroOutcome
           || outcome is AnswerOutcome { Text: var text } && ProposesHandoff(text);

    private static bool ProposesHandoff(string? text)
        => !string.IsNullOrEmpty(text) && MarkerRegex.IsMatch(text);
}
