namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>A side of a part a face looks to.</summary>
public enum FaceSide
{
    Front,
    Back,
    Top,
    Bottom,
    Left,
    Right,
}
