namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// What to do about a sketch that cannot be brought to full definition — one sentence, in one place,
/// so no two callers can disagree about what is being pointed at.
/// </summary>
public static class SketchDefinitionRemedy
{
    /// <summary>
    /// Pin what is still free with the relation and dimension writers.
    /// </summary>
    private const string PinWhatIsFree =
        "pin what is still free with add_sketch_relation (horizontal, vertical, coincident, tangent, concentric, fix) or sketch_add_dimension";

    /// <summary>The remedy when the sketch is simply not driven — nothing over-constrains it.</summary>
    public static string ForUnderDefined(string sketchName) =>
        $"Run fully_define_sketch(sketchName='{sketchName}', addRelations=true, addDimensions=true); "
        + $"if it reports that it cannot, {PinWhatIsFree}.";

    /// <summary>
    /// The remedy once automatic definition has run and could not fully define the sketch.
    /// </summary>
    public static string AfterAutomaticDefinitionFailed(string sketchName) =>
        $"Automatic definition cannot fully define '{sketchName}', so running fully_define_sketch "
        + $"again will not either: {PinWhatIsFree}.";

    /// <summary>The remedy when the sketch's relations conflict.</summary>
    public static string ForOverDefined(string sketchName) =>
        $"Read its relations with get_sketch_introspection(sketchName='{sketchName}') and remove the conflicting one "
        + "by index with delete_sketch_relation; revert_last_step does not touch "
        + "a sketch, it deletes the newest feature in the tree.";
}
