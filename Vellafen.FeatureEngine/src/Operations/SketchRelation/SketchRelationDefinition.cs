using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.SketchRelation;

/// <summary>
/// A sketch relation the feature engine can add: the PID-model wire
/// spelling the LLM sends, the constraint string the SolidWorks API expects,
/// and the entity arity the relation needs.
/// </summary>
public readonly record struct SketchRelationDefinition(
    string WireName,
    string ConstraintString,
    int EntityCount,
    swConstraintType_e SolverType);
