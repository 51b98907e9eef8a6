using System;
using System.Collections.Generic;
using System.Linq;
namespace Vellafen.AddIn.Core.DynamicContext;
/// <summary>
/// One number the answer claims, as a canonical value together with the text it was
/// claimed in.
/// </summary>
internal readonly record struct ClaimedQuantity(double Canonical, string Text);
/// <summary>A length claimed against a bounding-box axis (X, Y or Z).</summary>
internal readonly record struct ClaimedAxisLength(char Axis, double Mm);
/// <summary>A count for one of the topics, taken as a number.</summary>
internal readonly record struct ClaimedCount(ClaimTopic Topic, long Value);
/// <summary>A material token the answer named, with its family when known.</summary>
internal readonly record struct ClaimedMaterial(string Text, string? Family);
/// <summary>
/// What one turn's final text claims.
///
/// Record rather than class: it is a value, and two instances holding the same claims
/// compare equal.
/// </summary>
internal sealed record AnswerClaims(
    IReadOnlyList<ClaimedQuantity> Masses,
    IReadOnlyList<IReadOnlyList<double>> EnvelopeTriplesMm,
    IReadOnlyList<ClaimedAxisLength> AxisLengthsMm,
    IReadOnlyList<double> BoltCircleDiametersMm,
    IReadOnlyList<double> ClearancesMm,
    IReadOnlyList<ClaimedCount> Counts,
    IReadOnlyList<ClaimedMaterial> Materials,
    bool QuotesMoney) {
    /// <summary>
    /// Each positional member is re-declared with an init accessor, so a copy made with a with
    /// expression can replace any single list.
    /// </summary>
    public IReadOnlyList<ClaimedQuantity> Masses { get; init; } = Masses;
    /// <summary>
    /// Each inner list is one claimed envelope in millimetres; its length is not checked here.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<double>> EnvelopeTriplesMm { get; init; } = EnvelopeTriplesMm;
    /// <summary>
    /// The axis character is kept as given, with no case folding here.
    /// </summary>
    public IReadOnlyList<ClaimedAxisLength> AxisLengthsMm { get; init; } = AxisLengthsMm;
    /// <summary>
    /// Diameters are already in millimetres; no unit text is kept.
    /// </summary>
    public IReadOnlyList<double> BoltCircleDiametersMm { get; init; } = BoltCircleDiametersMm;
    public IReadOnlyList<double> ClearancesMm { get; init; } = ClearancesMm;

    /// <summary>
    /// A topic may appear more than once; CountsOf returns every match in order, and nothing when
    /// no topic is passed.
    /// </summary>
    public IReadOnlyList<ClaimedCount> Counts { get; init; } = Counts;

    /// <summary>
    /// Family is null when the token's family is unknown.
    /// </summary>
    public IReadOnlyList<ClaimedMaterial> Materials { get; init; } = Materials;

    /// <summary>True when the final text quotes money.</summary>
    public bool QuotesMoney { get; init; } = QuotesMoney;

    /// <summary>Every count claimed for any of <paramref name="topics"/>, in claim order.</summary>
    internal IReadOnlyList<long> CountsOf(params ClaimTopic[] topics) =>
        Counts.Where(c => topics.Contains(c.Topic)).Select(c => c.Value).ToList();

    /// <summary>A claims set with nothing in it.</summary>
    internal static AnswerClaims Empty { get; } = new AnswerClaims(
        Array.Empty<ClaimedQuantity>(),
        Array.Empty<IReadOnlyList<double>>(),
        Array.Empty<ClaimedAxisLength>(),
        Array.Empty<double>(),
        Array.Empty<double>(),
        Array.Empty<ClaimedCount>(),
        Array.Empty<ClaimedMaterial>(),
        false);
}
