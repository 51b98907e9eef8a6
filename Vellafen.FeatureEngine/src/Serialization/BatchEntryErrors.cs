using System.Text.Json;

namespace Vellafen.FeatureEngine.Serialization;

/// <summary>
/// A refusal the engine decided <i>for one entry of a caller's batch</i>, which names the offending
/// entry and why.
///
/// <para>
/// The label is the whole point. A refusal that cannot be pointed at is a refusal the caller has to
/// re-send wholesale, because they cannot know what to change.
/// </para>
/// </summary>
public readonly record struct BatchEntryViolation(string Label, string Reason)
{
    /// <summary>
    /// Every refusal prints as "label: reason", the same form Add writes for indexed and keyed
    /// entries.
    /// </summary>
    public string Message => Label + ": " + Reason;
}

/// <summary>
/// Accumulates per-entry refusals in request order and turns them into the one message a failed dispatch
/// carries back.
///
/// <para>
/// Collecting them and refusing once, in order, names every problem with the request at once
/// without changing what counts as invalid.
/// </para>
/// </summary>
public sealed class BatchEntryErrors
{
    private readonly string _listName;
    /// <summary>
    /// Messages are kept in the order they were added, which is the order Describe joins them in.
    /// </summary>
    private readonly List<string> _messages = [];

    public BatchEntryErrors(string listName) => _listName = listName;

    /// <summary>
    /// Describe can be called with nothing gathered, and then yields only the tool and subject, so
    /// check Any first.
    /// </summary>
    public bool Any => _messages.Count > 0;

    /// <summary>
    /// Records one refusal that already carries its own label.
    /// </summary>
    public void Add(BatchEntryViolation violation) => _messages.Add(violation.Message);

    /// <summary>
    /// Records one entry's refusal, labelled by its position alone.
    /// </summary>
    public void Add(int index, string reason) => Add(index, null, reason);

    /// <summary>
    /// Records one entry's refusal. Pass the entry's own identifier in <paramref name="identity"/>
    /// whenever the entry names one — the feature, the body, the configuration — so the message
    /// says not just <i>which</i> entry is at fault but <i>what</i> it meant.
    /// </summary>
    public void Add(int index, string? identity, string reason)
        => _messages.Add(Label(_listName, index, identity) + ": " + reason);

    /// <summary>
    /// Records one refusal for a batch that travels as an <i>object</i> rather than an array, whose
    /// rows are keyed by name rather than position, so the label names the caller's <i>key</i>.
    /// </summary>
    public void AddKeyed(string key, string reason)
        => _messages.Add($"{_listName}['{key}']: {reason}");

    /// <summary>
    /// The one message a failed batch dispatch carries back: every refusal that was gathered,
    /// separated by semicolons.
    /// </summary>
    public string Describe(string tool, string subject) =>
        $"{tool} {subject}: {string.Join("; ", _messages)}";

    /// <summary>
    /// The label every per-entry refusal starts with. Centralised so the convention is literally
    /// one place.
    /// </summary>
    public static string Label(string listName, int index, string? identity = null) =>
        string.IsNullOrWhiteSpace(identity)
            ? $"{listName}[{index}]"
            : $"{listName}[{index}] ({identity})";
}
