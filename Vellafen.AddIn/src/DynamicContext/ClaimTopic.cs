namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>What a claim in an answer is about.</summary>
public enum ClaimTopic
{
    SolidBody,
    UniquePart,
    ComponentInstance,
    Part,
    CountModifier,
    CountLink,
    SolidModifier,
    PerItem,
    Mass,
    BoltCircle,
    Envelope,
    NotThisModel,
    Clearance,
    Singular,
    Material,
}
