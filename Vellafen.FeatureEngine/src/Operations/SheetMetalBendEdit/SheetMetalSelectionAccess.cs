namespace Vellafen.FeatureEngine.Operations.SheetMetalBendEdit;

/// <summary>How opening selection access on a sheet metal feature's definition went.</summary>
public enum SheetMetalSelectionAccess
{
    Granted,
    Refused,
    Unanswered,
}
