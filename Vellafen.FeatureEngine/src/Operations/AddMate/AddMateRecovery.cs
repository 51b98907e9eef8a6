using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.AddMate;

/// <summary>
/// Turns add_mate's structured refusals into recovery text.
///
/// add_mate names the mate it was asked for. When SolidWorks then refuses the
/// entity pairing, the only recovery it can usefully reach for is THAT mate's
/// entity order - which is what <see cref="Recovery"/> below prints. So the
/// definition has to reach it.
///
/// handedOver, when given, is put in front of the recovery text, but only for
/// refusals that concern the entities themselves.
/// </summary>
public static class AddMateRecovery
{
    /// <summary>
    /// Builds the text shown after SolidWorks refuses an add_mate; errorStatus is cast to
    /// swAddMateError_e, so any value outside that enum falls to the default entity-order advice.
    /// </summary>
    public static string For(int errorStatus,
                             MateTypeDefinition definition,
                             string? handedOver = null)
    {
        // handedOver is dropped for over-defined, alignment and gear-ratio refusals, because those
        // accepted the entities and entity-related lead-in text would point the caller at the
        // wrong thing. A null or empty handedOver never adds a leading space.
        if (!string.IsNullOrEmpty(handedOver) && EntityTypesAreInQuestion(errorStatus))
            return $"{handedOver} {Recovery(errorStatus, definition)}";
        // For the three non-entity statuses this is the only branch reached, whatever handedOver
        // holds.
        return Recovery(errorStatus, definition);
    }

    /// <summary>
    /// false for the refusals that are about the assembly, the alignment or the
    /// gear ratio rather than about the entities; true for every other status.
    /// </summary>
    private static bool EntityTypesAreInQuestion(int errorStatus) => (swAddMateError_e)errorStatus switch
    {
        // These refusals accepted the entities, so entity advice would mislead here.
        swAddMateError_e.swAddMateError_OverDefinedAssembly => false,
        swAddMateError_e.swAddMateError_IncorrectAlignment  => false,
        swAddMateError_e.swAddMateError_IncorrectGearRatios => false,
        _ => true,
    };

    /// <summary>
    /// The recovery text for one refusal status. Statuses about the mate type or
    /// the selections name the mate's entity order; any other status adds that the
    /// entity type or an over-defining constraint may be the cause.
    /// </summary>
    private static string Recovery(int errorStatus, MateTypeDefinition definition) => (swAddMateError_e)errorStatus switch
    {
        swAddMateError_e.swAddMateError_OverDefinedAssembly =>
            "The entities were accepted — the assembly already constrains this pair, so re-sending the same " +
            "call with different entities cannot help. Call list_mates to see what holds them and delete_mate " +
            "the constraint this one duplicates, or pass forPositioningOnly=true to move the component without adding a constraint.",

        swAddMateError_e.swAddMateError_IncorrectAlignment =>
            "The entities were accepted and only the alignment was refused. Retry with alignment='antiAligned' " +
            "(or 'aligned'), or send the two entities in the other order.",

        swAddMateError_e.swAddMateError_IncorrectGearRatios =>
            "The entities were accepted and only the ratio was refused — gearRatioNumerator and " +
            "gearRatioDenominator must both be greater than zero.",

        swAddMateError_e.swAddMateError_IncorrectMateType or
        swAddMateError_e.swAddMateError_IncorrectSelections =>
            $"This mate takes: {definition.EntityOrder}.",

        _ => $"This mate takes: {definition.EntityOrder}. It may also be an entity type this mate cannot accept, " +
             "or a constraint that would over-define the assembly.",
    };
}
