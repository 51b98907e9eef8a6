/*
 * Records for asking for and choosing a drawing standard: an asking pairs an answer with an
 * unanswered-part policy and a default family, and a choice is one of three nested cases.
 */
namespace Vellafen.Drawings.Contracts.Standard;

public sealed record DrawingStandardAsking(DrawingStandardAnswer Answer, UnansweredPartTypes WhenUnanswered)
{
    /// <summary>
    /// The field initializer bypasses the check in the init accessor, so this default never passes
    /// through Require.
    /// </summary>
    private readonly string _defaults = "asme";

    public static readonly DrawingStandardAsking OnATurn = new(Answer: null!, WhenUnanswered: UnansweredPartTypes.Ask);

    public string Defaults
    {
        get => _defaults;
        init => _defaults = StandardFamilies.Require(value);
    }
}

public abstract record DrawingStandardChoice
{
    /// <summary>
    /// The private constructor limits subclasses to the nested records below.
    /// </summary>
    private DrawingStandardChoice()
    {
    }

    public sealed record BuiltIn(
        string Family,
        string? Unanswered,
        DefaultsBecause Because)
        : DrawingStandardChoice
    {
        /// <summary>
        /// True when an unanswered value is present or the default was chosen.
        /// </summary>
        public bool NamedInTheAnswer => Unanswered is not null || Because == DefaultsBecause.Chosen;
    }

    public sealed record Asks(DrawingStandardAsk Ask) : DrawingStandardChoice;

    public sealed record UseReference(
        ReferenceCandidate Reference,
        string PartType,
        ReferenceChoiceReason Because)
        : DrawingStandardChoice;
}
