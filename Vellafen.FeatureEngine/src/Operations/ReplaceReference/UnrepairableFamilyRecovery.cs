/*
 * Picks a recovery message for a failing feature that no tool here can re-point, by testing its
 * type name in a fixed order. A type the Hole Wizard classifier accepts comes first, then a name
 * starting with Mate, then one containing Revol, Sweep or Loft. Any other type gets a generic note
 * pointing to the family's edit tools or to rebuilding.
 */
namespace Vellafen.FeatureEngine.Operations.ReplaceReference;

/// <summary>
/// The recovery note for a failing feature no tool in this library can repair, phrased for the feature's own type.
/// </summary>
public static class UnrepairableFamilyRecovery
{
    private const string MateTypePrefix = "Mate";
    private const string RevolveTypeName = "Revol";
    private const string SweepTypeName = "Sweep";
    private const string LoftTypeName = "Loft";

    public static string For(string typeName)
    {
        // A null type name becomes empty, which matches none of the tests and gets the generic
        // message.
        var type = typeName ?? "";
        if (Context.HoleStrategyClassifier.IsHoleWizard(type))
        {
            return
                "A Hole Wizard hole is placed on a face it cannot be moved off: edit_hole_wizard changes its size, "
                + "depth and end condition but not what it sits on. Delete it with delete_feature and place a new one "
                + "with create_hole_wizard on a face that still exists.";
        }

        if (type.StartsWith(MateTypePrefix, StringComparison.OrdinalIgnoreCase))
        {
            return
                "A mate's entities are get-only in the SolidWorks 2020 API. Use delete_mate and add_mate with the "
                + "entities that still exist.";
        }

        // These are substring tests that ignore case, so any type name containing one of these
        // words lands here. Because this comes after the Mate check, a name that starts with Mate
        // never reaches it.
        if (type.Contains(RevolveTypeName, StringComparison.OrdinalIgnoreCase)
            || type.Contains(SweepTypeName, StringComparison.OrdinalIgnoreCase)
            || type.Contains(LoftTypeName, StringComparison.OrdinalIgnoreCase))
        {
            return
                "This feature's profile, path or axis is not re-pointed by any tool. Repair the sketch it lost with "
                + "replace_feature_reference on that sketch, or delete the feature with delete_feature and rebuild it.";
        }

        return
            "Repair this feature with the tool for its family (edit_extrude, edit_fillet, sketch_set_dimension), "
            + "or delete it with delete_feature and rebuild it.";
    }
}
