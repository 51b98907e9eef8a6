/*
 * Holds optional measured facts about a build, plus per-document equation readings.
 */
using Vellafen.FeatureEngine.Context;

namespace Vellafen.AddIn.Core.Concepts;

/// <summary>
/// Every field defaults to null, so callers set only what they measured.
/// </summary>
public sealed record ConceptBuildMeasurements(
double? MassKg = null,
string? MaterialName = null,
IReadOnlyDictionary<string, int>? ToolSuccessCounts = null,
IReadOnlyList<MeasuredBoltCircle>? BoltCircles = null,
IReadOnlyList<double>? BoundingBoxMm = null,
int? SolidBodyCount = null,
int? BodyIslandCount = null,
IReadOnlyList<string>? LoneBodyNames = null,
double? DensityKgPerM3 = null,
int? ComponentCount = null,
AssemblyGrounding? Grounding = null,
IReadOnlyList<MeasuredBody>? Bodies = null,
ShapeSignature? Shape = null,
IReadOnlyList<EquationReading>? EquationReadings = null,
IReadOnlyList<string>? SavedDocuments = null);

public sealed record EquationReading(
string Document,
int DrivingGlobals,
IReadOnlyList<string> IdleGlobals,
IReadOnlyList<string> DrivenDocuments);
