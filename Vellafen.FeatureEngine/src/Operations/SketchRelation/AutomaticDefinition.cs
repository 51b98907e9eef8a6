namespace Vellafen.FeatureEngine.Operations.SketchRelation;

/// <summary>What automatic full definition of a sketch came to.</summary>
public enum AutomaticDefinition
{
    NotAttempted,
    FullyDefined,
    DefinedByAutomaticRelation,
    LeftUnresolved,
    NoRelevantGeometry,
    Faulted,
}
