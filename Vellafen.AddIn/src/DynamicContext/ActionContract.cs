using System;
using System.Linq;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// The action contract's words in the messages that speak about them — redirects,
/// hints, progress notes. The turn-start text in <see cref="AgentPromptLibrary"/>
/// is the same contract; this is the single place the messages quote from, so a
/// redirect can never teach a rule the contract does not.
/// </summary>
internal static class ActionContract
{
    private const string LeadSeparator = " — ";

    private static readonly string[] SingleActionSections =
    [
        "one-change",
        "verify-once",
    ];

    /// <summary>Every rule the contract states, with its bodies.</summary>
    internal static string Full => AgentPromptLibrary.TurnStartContract.AllSections();

    /// <summary>
    /// The rules a one-extra-action message can be refused under, each quoted by
    /// its first line only.
    /// </summary>
    internal static string SingleActionRules => string.Join(
        " and ",
        SingleActionSections.Select(
            name => "\"" + LeadOf(AgentPromptLibrary.TurnStartContract.Section(name)) + "\""));

    private static string LeadOf(string section)
    {
        // Ordinal search, so the separator matches exactly regardless of culture.
        var separator = section.IndexOf(LeadSeparator, StringComparison.Ordinal);
        // A separator at index 0 would give an empty lead, so it falls back to the first line
        // instead.
        return separator > 0
            ? section[..separator]
            : section.Split('\n')[0];
    }
}
