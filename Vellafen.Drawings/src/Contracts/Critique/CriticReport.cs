using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts.Critique;

/// <summary>The critique loop's seam mark: one seam line with its box. The box travels as its [x, y, w, h]
/// JSON array (System.Text.Json writes a <c>double[]</c> as exactly that).</summary>
public sealed class CritiqueMark
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    /// <summary>
    /// Defaults to four zeros, so an unset box still serializes as a four-element array.
    /// </summary>
    [JsonPropertyName("boxM")] public double[] BoxM { get; set; } = new double[4];
}

/// <summary>One probe item the model reads against the draft image: the issuer's asserted fact, asked as a
/// yes-or-no question. <see cref="ExpectedYes"/> is the item's polarity; "expected no" is not "wrong".</summary>
public sealed class CritiqueItem
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";
    [JsonPropertyName("mark")] public string? Mark { get; set; }
    [JsonPropertyName("view")] public string? View { get; set; }
    [JsonPropertyName("entity")] public string? Entity { get; set; }
    /// <summary>The rendered question text.</summary>
    [JsonPropertyName("question")] public string Question { get; set; } = "";
    /// <summary>
    /// Defaults to true, so an item deserialized without "expectedYes" counts as an expected-yes
    /// item.
    /// </summary>
    [JsonPropertyName("expectedYes")] public bool ExpectedYes { get; set; } = true;
}

/// <summary>One item's answer: <c>yes</c> is null when the sample answered undecided (or nothing came
/// back for the item).</summary>
public sealed class CritiqueAnswer
{
    [JsonPropertyName("itemId")] public string ItemId { get; set; } = "";
    [JsonPropertyName("yes")] public bool? Yes { get; set; }
    [JsonPropertyName("note")] public string? Note { get; set; }
}

/// <summary>The verdict on one item. <see cref="Agreement"/> is the calibration score — how often the
/// answer matched the issuer's expectation. <see cref="Flagged"/> and <see cref="Unanimous"/> are
/// derived from the counts.</summary>
public sealed class CriticVerdict
{
    [JsonPropertyName("item")] public CritiqueItem Item { get; set; } = new();
    [JsonPropertyName("yes")] public int Yes { get; set; }
    [JsonPropertyName("no")] public int No { get; set; }
    [JsonPropertyName("unanswered")] public int Unanswered { get; set; }
    /// <summary>
    /// Stored as given and not recomputed from Yes and No here.
    /// </summary>
    [JsonPropertyName("agreement")] public double Agreement { get; set; }
    [JsonPropertyName("notes")] public List<string> Notes { get; set; } = new();

    /// <summary>
    /// Unanswered samples are left out, so an item with only undecided answers has Answered 0 and
    /// is neither flagged nor unanimous.
    /// </summary>
    [JsonIgnore] public int Answered => Yes + No;

    /// <summary>A verdict is flagged when the critic answered and the answers went against the item's
    /// polarity: more "no" for an expected-yes item, more "yes" for an expected-no item.</summary>
    [JsonIgnore] public bool Flagged => Answered > 0 && (Item.ExpectedYes ? No > Yes : Yes > No);

    /// <summary>Answered, and every answer the same way.</summary>
    [JsonIgnore] public bool Unanimous => Answered > 0 && (Yes == 0 || No == 0);
}

/// <summary>A completed critique: the marks, per-item verdicts, and how the run went.</summary>
public sealed class CriticReport
{
    [JsonPropertyName("marks")] public List<CritiqueMark> Marks { get; set; } = new();
    [JsonPropertyName("verdicts")] public List<CriticVerdict> Verdicts { get; set; } = new();
    [JsonPropertyName("samples")] public int Samples { get; set; }
    /// <summary>
    /// Samples is the number asked for and CompletedSamples the number that came back.
    /// </summary>
    [JsonPropertyName("completedSamples")] public int CompletedSamples { get; set; }
    [JsonPropertyName("imageSent")] public bool ImageSent { get; set; }
    [JsonPropertyName("skipReason")] public string? SkipReason { get; set; }
    [JsonPropertyName("modelId")] public string? ModelId { get; set; }

    /// <summary>The verdicts the critic flagged, read per item through <see cref="CriticVerdict.Flagged"/>.</summary>
    [JsonIgnore] public IEnumerable<CriticVerdict> Flagged => Verdicts.Where(v => v.Flagged);

    /// <summary>Answered verdicts that are neither unanimous nor flagged.</summary>
    [JsonIgnore] public IEnumerable<CriticVerdict> Split => Verdicts.Where(v => v.Answered > 0 && !v.Unanimous && !v.Flagged);
}
