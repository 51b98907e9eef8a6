namespace Vellafen.FeatureEngine.Operations.SheetMetalBendEdit;

/// <summary>How a sheet metal feature bears on bend radius.</summary>
public enum SheetMetalBendRole
{
    NotBendBearing,
    BaseDefault,
    InheritsDefault,
    HasOwnRadius,
}
