namespace Vellafen.FeatureEngine.Operations.DraftCreate;

/// <summary>How a draft is defined.</summary>
public enum DraftType
{
    NeutralPlane,
    PartingLine,
}
