using Vellafen.Drawings.Contracts.Program;
using Vellafen.Drawings.Execution;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>The part type a model was read as, or why it could not be: a file that could not be
/// opened, or a namesake already open.</summary>
public sealed class ModelTyping
{
    private ModelTyping(PartTypeDecision decision, NamesakeRefusal heldByNamesake, string failureCode)
    {
        Decision = decision;
        HeldByNamesake = heldByNamesake;
        FailureCode = failureCode;
    }

    /// <summary>The read decision — <see langword="null" /> when the model could not be opened or
    /// typed.</summary>
    public PartTypeDecision Decision { get; }

    /// <summary>The open namesake that kept the model from being opened, if any.</summary>
    public NamesakeRefusal HeldByNamesake { get; }

    /// <summary>The code a refusal of this model should print — <see langword="null" /> for the
    /// generic "not a typed model" code.</summary>
    public string FailureCode { get; }

    /// <summary>The refusal for a model that could not be typed: its own code when that is a known
    /// refusal, otherwise the generic "model_not_typed"; <see langword="null" /> when the model was
    /// typed.</summary>
    public PickRefusal Refusal => Decision is { } ? null : FailureCode switch
    {
        { } code when Shared.DrawingStandardUploadFailures.IsRefusal(code) => new PickRefusal(
            code,
            code == "namesake_open" ? HeldByNamesake?.OpenPath : null,
            null),
        _ => new PickRefusal("model_not_typed", null, null),
    };

    /// <summary>A model read as <paramref name="decision" />.</summary>
    public static ModelTyping Of(PartTypeDecision decision)
    {
        return new ModelTyping(decision, null, null);
    }

    /// <summary>A model held open by its namesake — <paramref name="namesake" />'s prepared clause —
    /// with the given failure code.</summary>
    public static ModelTyping Held(NamesakeRefusal namesake, string failureCode)
    {
        // A held typing must carry its namesake, since the refusal reads its path.
        ArgumentNullException.ThrowIfNull(namesake);

        return new ModelTyping(null, namesake, failureCode);
    }

    /// <summary>A model that could not be opened or typed, for the reason given. <c>null</c> keeps
    /// the generic "not a typed model" code.</summary>
    public static ModelTyping Unopened(string failureCode)
    {
        return new ModelTyping(null, null, failureCode);
    }
}
