namespace Vellafen.AddIn.Core.Concepts;

using System;
using System.Text;

/// <summary>
/// Assembles the one description of the job that the code and the model
/// are both shown. The code reads it to seed, to answer, and to score; the model reads <em>the same words</em>, with any reply and any
/// reading appended below. Keeping a single builder keeps the two from
/// drifting apart - the user's words, a correction in his own words, and a reading
/// are one description, however it has grown.
/// <para>
/// Nothing here decides anything. It only decides what text the two readings
/// are given, and in what order.
/// </para>
/// </summary>
public static class ConceptBrief
{
    /// <summary>
    /// These headings mark where the user's words end and the reply or reading begins, so the model
    /// can tell the sections apart.
    /// </summary>
    private const string FollowUpHeading = "The user's follow-up to that brief:";
    private const string FocusHeading = "The assistant's reading of the brief (the user's own words above govern):";

    /// <summary>
    /// The description as it stands before the user has said anything about
    /// it: the task goal, trimmed.
    /// </summary>
    public static string OfTheTask(string taskGoal) => (taskGoal ?? string.Empty).Trim();

    /// <summary>
    /// The user's reply, if there was one - and only in his own words. Echoing
    /// the brief back as if he had typed it would credit him with an edit he
    /// never made, and "what he asked, as he wrote it" would be a lie.
    /// </summary>
    public static string? FollowUpTo(string brief, string userText)
    {
        var user = userText.Trim();
        // A reply that is empty, or that repeats the brief ignoring case, counts as no reply and
        // yields null.
        return user.Length != 0 && !string.Equals(user, brief, StringComparison.OrdinalIgnoreCase)
            ? user
            : null;
    }

    /// <summary>
    /// What goes to the concept-model's translator: the brief, the follow-up,
    /// and a reading of it. The reading is appended last, where it cannot be
    /// taken for the user's own words.
    /// </summary>
    public static string ForTheConceptService(string brief, string? followUp, string? focus)
    {
        // The brief always comes first and unchanged, so later sections can only add to it.
        var text = new StringBuilder(brief);
        AppendSection(text, FollowUpHeading, followUp);
        AppendSection(text, FocusHeading, focus);
        return text.ToString();
    }

    private static void AppendSection(StringBuilder text, string heading, string? body)
    {
        // A null or blank body adds nothing, not even its heading, so no empty section ever
        // appears.
        if (string.IsNullOrWhiteSpace(body))
        {
            return;
        }

        // Each section gets a blank line before it and its heading on its own line. For example,
        // "M8 plate" with the follow-up "wider" becomes "M8 plate\n\nThe user's follow-up to that
        // brief:\nwider".
        text.Append("\n\n").Append(heading).Append('\n').Append(body.Trim());
    }
}
