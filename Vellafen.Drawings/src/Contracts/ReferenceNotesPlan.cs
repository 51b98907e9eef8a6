using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// What the engineer's annotations on a reference sheet meant and where
/// they were carried. One per reference.
/// </summary>
public sealed class ReferenceNotesPlan
{
    [JsonPropertyName("reference")]
    public string Reference { get; init; } = "";

    [JsonPropertyName("carried")]
    public List<PlannedNote> Carried { get; init; } = [];

    [JsonPropertyName("leftOut")]
    public List<ReferenceNoteLeftOut> LeftOut { get; init; } = [];

    /// <summary>
    /// True only when both lists are empty; a plan with only unsaid left-out notes still says
    /// something.
    /// </summary>
    [JsonIgnore]
    public bool SaysNothing => Carried.Count == 0 && LeftOut.Count == 0;

    /// <summary>
    /// The notes we can say we heard and left out.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<ReferenceNoteLeftOut> Said =>
        LeftOut.Where(note => ReferenceNoteLeftOutReasons.IsSaid(note.Reason)).ToList();
}

/// <summary>
/// A note on the reference sheet that was not carried, and the reason why.
/// </summary>
public sealed class ReferenceNoteLeftOut
{
    [JsonPropertyName("text")]
    public string Text { get; init; } = "";

    [JsonPropertyName("referenceMaterial")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ReferenceMaterial { get; init; }

    [JsonPropertyName("material")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Material { get; init; }

    [JsonPropertyName("pointsAt")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PointsAt { get; init; }

    [JsonPropertyName("count")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Count { get; init; }

    [JsonPropertyName("reason")]
    public string Reason { get; init; } = "";
}

/// <summary>
/// Reasons are compared as written, so a new reason is only said to the engineer once it is added
/// to SaidToTheEngineer.
/// </summary>
public static class ReferenceNoteLeftOutReasons
{
    public const string Hand = "hand";

    public const string Unhanded = "unhanded";

    public const string Material = "material";

    public const string MaterialUnmatched = "materialUnmatched";

    public const string Identity = "identity";

    public const string Quantity = "quantity";

    public const string AnotherSheet = "anotherSheet";

    public const string StandsAlone = "standsAlone";

    public const string Leader = "leader";

    public const string Weld = "weld";

    /// <summary>
    /// The reasons under which a left-out note is said to the engineer.
    /// </summary>
    private static readonly HashSet<string> SaidToTheEngineer = new()
    {
        Hand, Material, MaterialUnmatched, Leader, Weld,
    };

    /// <summary>
    /// The match is exact and case-sensitive: "Hand" or " hand" is not said. Identity, Quantity,
    /// AnotherSheet, StandsAlone and Unhanded notes are never said.
    /// </summary>
    public static bool IsSaid(string reason) => SaidToTheEngineer.Contains(reason);
}

/// <summary>
/// What a reference sheet says a part's type is, or what must still be
/// asked about it.
/// </summary>
public sealed class ReferenceTypeCheck
{
    [JsonPropertyName("state")]
    public string State { get; init; } = "untyped";

    [JsonPropertyName("type")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Type { get; init; }

    /// <summary>
    /// Where the <see cref="Type"/> came from.
    /// </summary>
    [JsonPropertyName("settledBy")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SettledBy { get; init; }

    [JsonPropertyName("choices")]
    public List<string> Choices { get; init; } = [];

    /// <summary>
    /// Only a settled check yields a type to store; an unconfirmed type is held in Type but never
    /// stored.
    /// </summary>
    [JsonIgnore]
    public string? StoredType => State == "settled" ? Type : null;

    /// <summary>
    /// An unconfirmed check is the only state that is read again on the next learn; settled, asked
    /// and untyped are not.
    /// </summary>
    [JsonIgnore]
    public bool ReadAgainNextLearn => State == "unconfirmed";

    public static ReferenceTypeCheck Settled(string type, string settledBy) => new()
    {
        State = "settled",
        Type = Required(type),
        SettledBy = Required(settledBy),
    };

    public static ReferenceTypeCheck Asked(string detected, string other)
    {
        // Both names are checked before they are compared, so a blank name throws "a reference
        // type is named" rather than the two-types message.
        if (string.Equals(Required(detected), Required(other), StringComparison.Ordinal))
        {
            throw new ArgumentException("a question names two different types", nameof(other));
        }

        // Choices keeps the order given, the detected type first. State is "asked" and Type stays
        // null, so StoredType is null.
        return new()
        {
            State = "asked",
            Choices = [detected, other],
        };
    }

    public static ReferenceTypeCheck Unconfirmed(string detected) => new()
    {
        State = "unconfirmed",
        Type = Required(detected),
    };

    /// <summary>
    /// The defaults are state "untyped", no type, no source and no choices.
    /// </summary>
    public static ReferenceTypeCheck Untyped() => new();

    /// <summary>
    /// A null, empty or whitespace-only name throws; any other string is returned as it stands,
    /// with no trimming.
    /// </summary>
    private static string Required(string value) =>
        string.IsNullOrWhiteSpace(value) ? throw new ArgumentException("a reference type is named", nameof(value)) : value;
}

/// <summary>
/// Whether a reference drawing -- annotations included -- teaches what its
/// part's drawing should say, and what it does not.
/// </summary>
public sealed class ReferenceUsability
{
    [JsonPropertyName("verdict")]
    public string Verdict { get; set; } = "";

    /// <summary>
    /// The parts the sheet did not show: the ones that should not be drawn
    /// from it.
    /// </summary>
    [JsonPropertyName("notLearned")]
    public List<string> NotLearned { get; set; } = [];

    [JsonPropertyName("reason")]
    public string Reason { get; set; } = "";

    /// <summary>
    /// Whether the drawer said the sheet does not teach <paramref name="part"/>.
    /// </summary>
    public bool DidNotTeach(string part) =>
        NotLearned.Contains(part, StringComparer.Ordinal);

    /// <summary>
    /// The answer with only the parts we know, if its verdict is one we act
    /// on, and nothing otherwise.
    /// </summary>
    public static ReferenceUsability? Heard(ReferenceUsability? said)
    {
        // Token runs before the null test, so a null answer reaches Token as a null verdict; it is
        // the null test below that turns a missing answer away.
        var verdict = ModelSentence.Token(said?.Verdict);
        // A verdict outside ReferenceVerdicts.All drops the whole answer, not just the verdict, so
        // nothing from an unknown verdict is acted on.
        if (said is null
            || !ReferenceVerdicts.All.Contains(verdict, StringComparer.Ordinal))
        {
            return null;
        }

        // NotLearned keeps only known parts, each once, compared ordinally after Token; a null
        // list reads as empty. The reason is cut down by Plain with a limit of 200.
        return new()
        {
            Verdict = verdict,
            NotLearned = (said.NotLearned ?? [])
                .Select(ModelSentence.Token)
                .Where(part => ReferenceParts.All.Contains(part, StringComparer.Ordinal))
                .Distinct(StringComparer.Ordinal)
                .ToList(),
            Reason = ModelSentence.Plain(said.Reason, 200),
        };
    }
}

/// <summary>
/// The part type the drawer heard the reference sheet say, and no more than
/// it heard: a type, a runner up, and the facts that made the case.
/// </summary>
public sealed class ReferencePartTypeVerdict
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = "unsure";

    /// <summary>
    /// The type the second look favoured after <see cref="Type"/>.
    /// </summary>
    [JsonPropertyName("runnerUp")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? RunnerUp { get; set; }

    [JsonPropertyName("facts")]
    public List<string> Facts { get; set; } = [];

    /// <summary>
    /// What the drawer heard: the offered word it named, and the offered
    /// runner up when it named one different. A word offered to nobody is
    /// not spoken; an unsure runner up never is, and neither is a runner up
    /// the verdict already names.
    /// </summary>
    public static ReferencePartTypeVerdict? Heard(ReferencePartTypeVerdict? said)
    {
        if (said is null)
        {
            return null;
        }

        // A type that is not on offer falls back to "unsure", so the heard verdict always names
        // some type.
        var type = Offered(said.Type) ?? "unsure";
        // The runner up is dropped when it is not offered, is "unsure", or repeats the type;
        // RunnerUp then stays null and is left out of the JSON.
        var runnerUp = Offered(said.RunnerUp);
        // Facts are passed through Plain with a limit of 160, empties are dropped, and at most the
        // first three are kept; a null list reads as empty.
        return new()
        {
            Type = type,
            RunnerUp = runnerUp == "unsure" || runnerUp == type ? null : runnerUp,
            Facts = (said.Facts ?? [])
                .Select(fact => ModelSentence.Plain(fact, 160))
                .Where(fact => fact.Length > 0)
                .Take(3)
                .ToList(),
        };
    }

    private static string? Offered(string? value)
    {
        var type = ModelSentence.Token(value);
        return PartTypeVerdicts.Types.Contains(type, StringComparer.Ordinal) ? type : null;
    }
}
