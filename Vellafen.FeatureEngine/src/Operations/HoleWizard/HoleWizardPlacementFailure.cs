namespace Vellafen.FeatureEngine.Operations.HoleWizard;

/// <summary>Why a Hole Wizard placement could not be made or moved.</summary>
public enum HoleWizardPlacementFailure
{
    None,
    DatumUnresolved,
    HoleFeatureNotFound,
    NoEditablePlacementPoint,
    PlacedOverVoid,
    PlacementPointAmbiguous,
    PlacementPointMoved,
    PlacementPointRejected,
    PlacementSketchNotIdentified,
    PlacementSketchNotOpenable,
    RepositionThrew,
    TargetFaceUnresolved,
}
