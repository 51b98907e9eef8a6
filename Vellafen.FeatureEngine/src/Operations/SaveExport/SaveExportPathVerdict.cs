namespace Vellafen.FeatureEngine.Operations.SaveExport;

/// <summary>Whether an export path may be written.</summary>
public enum SaveExportPathVerdict
{
    Allowed,
    Malformed,
    TraversalSegment,
    OutsideAllowedRoots,
    ProtectedLocation,
    ProtectedByOrganisation,
    ExistingFileNoOverwrite,
    ConfinementUnreadable,
    ExistenceUnreadable,
}
