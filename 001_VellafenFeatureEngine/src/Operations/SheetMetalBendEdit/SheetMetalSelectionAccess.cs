namespace Vellafen.FeatureEngine.Operations.SheetMetalBendEdit;

/// <summary>Why a sheet metal feature's definition could not be opened.</summary>
public enum SheetMetalSelectionAccess
{
    Refused,
    Unanswered,
}
