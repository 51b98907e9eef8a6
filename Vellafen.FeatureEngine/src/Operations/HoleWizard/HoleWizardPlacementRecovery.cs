namespace Vellafen.FeatureEngine.Operations.HoleWizard;

/// <summary>
/// Which placement failures leave the bore where it cannot stay (the bore is removed and the hole
/// is made another way), and what to tell the caller for each.
/// </summary>
internal static class HoleWizardPlacementRecovery
{
    public static bool TryGetResolution(HoleWizardPlacementFailure cause, out string? resolution)
    {
        resolution = cause switch
        {
            HoleWizardPlacementFailure.None => null,
            HoleWizardPlacementFailure.PlacedOverVoid =>
                "The position lies off the material of the target face. Pass a position inside the face (locate_face gives its extent), then retry.",
            HoleWizardPlacementFailure.DatumUnresolved =>
                "The position's reference could not be resolved. Give the position as x/y on the face, or name an existing datum, then retry.",
            HoleWizardPlacementFailure.TargetFaceUnresolved =>
                "The target face could not be found again after the hole was made. Pass an explicit facePid from locate_face, then retry.",
            _ =>
                "The hole could not be moved to the requested position. Retry with the position given as x/y on a planar face, or use a sketch and cut_extrude.",
        };
        return resolution is not null;
    }
}
