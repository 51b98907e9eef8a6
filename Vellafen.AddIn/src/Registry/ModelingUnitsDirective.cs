namespace Vellafen.AddIn.Core.Registry;

/// <summary>
/// The lead of the "Modeling Units" instruction the connector hands every agent: lengths are stated
/// in the open document's units, while every <c>...Mm</c> tool parameter takes millimetres and no unit
/// hint accompanies the call.
/// </summary>
internal static class ModelingUnitsDirective
{
    /// <summary>
    /// The rule for tool parameters: they are millimetres in every document and for every account,
    /// so an agent converts before it calls, and no unit hint accompanies the call.
    /// </summary>
    internal const string WireUnitRule =
        "Tool parameters are millimetres regardless: every parameter whose name ends in Mm takes " +
        "millimetres in every document and for every account, so convert before you call — 2 inches " +
        "is depthMm 50.8, not 2. Do not send a unit hint alongside it; most tools refuse one.";

    /// <summary>The directive on its own, sent when there is no further rules text.</summary>
    internal const string Directive =
        "Units: state every length, distance and diameter in the units the open document uses, and " +
        "read the user's bare numbers the same way unless they name a unit. Say which unit you mean " +
        "whenever the number could be read either way. " + WireUnitRule;

    /// <summary>
    /// The line to send: the directive followed by the rules text when there is any; the directive
    /// alone when the rules text is <c>null</c>, empty or whitespace.
    /// </summary>
    internal static string Compose(string? rulesText) =>
        string.IsNullOrWhiteSpace(rulesText) ? Directive : Directive + "\n\n" + rulesText;
}
