using Vellafen.Drawings.Execution;

namespace Vellafen.AddIn.Core.Drawings;

/// Why a batch left a component out, in the two ways the report carries the same fact: the
/// vocabulary the operation names it by (EXCLUDED_ASSEMBLIES' LEFTOUT lines), and the sentence
/// the operation says it with (the diagnostics). The two disagree for one case, a reference
/// with no SolidWorks part file behind it: the operation names it <c>notAPart</c>, and the
/// sentence is there so the diagnostics never show that raw word. The enum is the contract; a
/// token this port never writes exists nowhere.
internal static class LeftOutReasons
{
    /// The vocabulary the operations themselves use, and the spelling they ship on a line.
    public const string Missing = "missing";
    /// <summary>
    /// The token for SavedInAssembly; the enum and the line word differ, so only the Reasons table
    /// joins them.
    /// </summary>
    public const string Virtual = "virtual";
    public const string Suppressed = "suppressed";
    public const string ExcludedFromBom = "excludedFromBom";
    public const string Envelope = "envelope";
    /// <summary>
    /// The line keeps this raw token, while Said gives "not a SolidWorks part file" for the
    /// diagnostics.
    /// </summary>
    public const string NotAPart = "notAPart";

    /// The reason, word for word in both vocabularies, for one component a batch left out:
    /// the token the LEFTOUT line carries, and the sentence the diagnostics carry. Only for
    /// the reasons that lead a LEFTOUT line; a component the batch drew has none, and a plan's
    /// Virtual is a count (<see cref="PartReportPlan.VirtualSubassemblies"/>), not a disposition.
    public static string Of(ComponentDisposition why) => ReasonFor(why).Token;

    /// <inheritdoc cref="Of"/>
    public static string Said(ComponentDisposition why) => ReasonFor(why).Said;

    /// The one disposition's two spellings, so the token and the sentence cannot drift.
    private static Reason ReasonFor(ComponentDisposition why)
        => Reasons.FirstOrDefault(reason => reason.Why == why)
            ?? throw new ArgumentOutOfRangeException(nameof(why), why,
                "a component a batch draws is not left out");

    /// <summary>
    /// The list's order is the report's order, and InTheOrderSaid is built from it, so reordering
    /// entries reorders the LEFTOUT lines the exhaustiveness check holds the reader against.
    /// </summary>
    private static readonly IReadOnlyList<Reason> Reasons =
    [
        new(ComponentDisposition.Missing, Missing, "file not found"),
        new(ComponentDisposition.SavedInAssembly, Virtual, "virtual, saved inside the assembly"),
        new(ComponentDisposition.Suppressed, Suppressed, "suppressed"),
        new(ComponentDisposition.ExcludedFromBom, ExcludedFromBom, "excluded from the BOM"),
        new(ComponentDisposition.Envelope, Envelope, "envelope"),
        new(ComponentDisposition.NonPart, NotAPart, "not a SolidWorks part file"),
    ];

    /// Every disposition a batch leaves a component out for, in the report's own order: the
    /// statuses the report's LEFTOUT lines carry, so an exhaustiveness check can hold the
    /// reader against them.
    public static IReadOnlyList<ComponentDisposition> InTheOrderSaid { get; }
        = [.. Reasons.Select(reason => reason.Why)];

    /// One disposition's two spellings, in the report's order.
    private sealed record Reason(ComponentDisposition Why, string Token, string Said);
}
