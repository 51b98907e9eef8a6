namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// What a plan step, or a tool the agent ran, works on: the engine-side accounting vocabulary.
/// A flag set, so one tool can exercise several kinds. Part geometry is every kind but
/// MutatingFeature, Part, Inspection, Document, Assembly and Constraint (the 0x760400 mask
/// <see cref="PlanStepKind"/> clears).
/// </summary>
[Flags]
public enum PlanCapability
{
    None = 0,
    Sketch = 1 << 0,
    BossExtrude = 1 << 1,
    CutExtrude = 1 << 2,
    Revolve = 1 << 3,
    Sweep = 1 << 4,
    Loft = 1 << 5,
    Fillet = 1 << 6,
    Chamfer = 1 << 7,
    Shell = 1 << 8,
    Hole = 1 << 9,
    MutatingFeature = 1 << 10,
    Pattern = 1 << 11,
    Rib = 1 << 12,
    Draft = 1 << 13,
    Combine = 1 << 14,
    ReferenceGeometry = 1 << 15,
    Material = 1 << 16,
    Part = 1 << 17,
    Inspection = 1 << 18,
    Appearance = 1 << 19,
    Document = 1 << 20,
    Assembly = 1 << 21,
    Constraint = 1 << 22,
}
