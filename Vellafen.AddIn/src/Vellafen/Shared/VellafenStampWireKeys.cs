namespace Vellafen.Shared;

// The key names of the wire stamp that host-only data rides under, shared by the code that strips it from what the model sees.
public static class VellafenStampWireKeys
{
    // The stamp key: a `vellafen` object inside a payload carries host-only data the model must not see.
    public const string StampKey = "vellafen";

    // The stamp fields removed from the model-facing copy.
    public const string ModelEpochKey = "modelEpoch";
    /// <summary>
    /// These names must stay equal to the literals in HostOnlyStampKeys, which repeats the strings
    /// rather than the constants.
    /// </summary>
    public const string ChatEpochKey = "chatEpoch";
    public const string DocRevisionKey = "docRevision";

    // The quoted key, as it appears in serialized JSON.
    private const string QuotedStampKey = "\"" + StampKey + "\"";

    // A cheap gate before parsing: the text is a JSON object that mentions the quoted stamp key somewhere.
    public static bool LooksLikeAStampedPayload(string text) =>
        text is { Length: > 1 } && text[0] == '{' && text.Contains(QuotedStampKey, StringComparison.Ordinal);

    // The stamp fields stripped from the model-facing copy, by key.
    public static readonly string[] HostOnlyStampKeys = ["modelEpoch", "chatEpoch", "docRevision"];
}
