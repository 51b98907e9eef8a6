using Vellafen.AddIn.Core.Concepts;
using Vellafen.AddIn.Core.Telemetry;
using Vellafen.AddIn.Core.WebSearch;
using Vellafen.ContextPipeline;
using Vellafen.FeatureEngine;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>A measured envelope's extents along X, Y and Z in mm.</summary>
public readonly record struct MeasuredEnvelopeMm(double XMm, double YMm, double ZMm)
{
    /// <summary>The extent along the named axis; any axis other than X or Y reads Z.</summary>
    public double AlongAxis(char axis) => char.ToUpperInvariant(axis) switch
    {
        'X' => XMm,
        'Y' => YMm,
        _ => ZMm,
    };
}

/// <summary>
/// The agent's live measurements - mass, bounding box, the parsed part shape - plus the equation
/// readings taken during the turn. SourceDocHandle records which document the measurements were
/// taken from.
/// </summary>
public sealed class MeasurementState
{
    public double?                         MeasuredMassKg {
        get; set; }
    public string?                         MeasuredMaterialName {
        get; set; }

    public IReadOnlyList<double>?          MeasuredBoundingBoxMm {
        get; set; }
    public MeasuredEnvelopeMm?             MeasuredEnvelopeAxesMm {
        get; set; }
    /// <summary>The solid body count SolidWorks reports for the active part; null when no measurement has been taken.</summary>
    public int?                            MeasuredSolidBodyCount {
        get; set; }

    public int?                            MeasuredBodyIslandCount {
        get; set; }
    public bool?                           MeasuredIslandsAreClearanceFits {
        get; set; }
    public double?                         MeasuredDensityKgPerM3 {
        get; set; }

    public int?                            MeasuredComponentCount {
        get; set; }

    public int?                            MeasuredUniquePartCount {
        get; set; }

    public ShapeSignature?                 MeasuredShape {
        get; set; }

    public IReadOnlyList<string>?          MeasuredLoneBodyNames {
        get; set; }
    public AssemblyGrounding?              MeasuredAssemblyGrounding {
        get; set; }

    public int?                            MeasuredInterferenceCount {
        get; set; }

    public IReadOnlyList<MeasuredBody>?    MeasuredBodies {
        get; set; }

    /// <summary>The handle of the document the measurements were taken from.</summary>
    public Guid                            SourceDocHandle { get; private set; }

    /// <summary>Moves the measurements to the document about to be read, forgetting them when it differs.</summary>
    public void AlignToDocument(Guid docHandle)
    {
        // Measuring the same document again keeps the existing readings; only a different handle
        // clears them.
        if (SourceDocHandle == docHandle) return;
        // Readings are cleared before the handle changes, so readings from the old document are
        // never tied to the new handle.
        ForgetModelDerivedMeasurements();
        SourceDocHandle = docHandle;
    }

    /// <summary>Forgets everything measured of a document.</summary>
    public void ForgetModelDerivedMeasurements()
    {
        // Equation readings are left alone here; they are keyed by document stem, not by the
        // document handle.
        MeasuredMassKg = null;
        MeasuredMaterialName = null;
        MeasuredBoundingBoxMm = null;
        MeasuredEnvelopeAxesMm = null;
        MeasuredSolidBodyCount = null;
        MeasuredBodyIslandCount = null;
        MeasuredIslandsAreClearanceFits = null;
        MeasuredDensityKgPerM3 = null;
        MeasuredComponentCount = null;
        MeasuredUniquePartCount = null;
        MeasuredShape = null;
        MeasuredLoneBodyNames = null;
        MeasuredAssemblyGrounding = null;
        MeasuredInterferenceCount = null;
        MeasuredBodies = null;
        MeasuredBoltCircles.Clear();
        MeasuredDistancesMm.Clear();
    }

    /// <summary>Moves a document's equation reading to the stem it was saved under, unless that stem already has one.</summary>
    public void FollowSave(string savedFrom, string savedPath)
    {
        // Readings are matched by stem, compared ignoring case.
        var fromStem = BuildDocument.StemOf(savedFrom);
        var toStem = BuildDocument.StemOf(savedPath);
        // The source reading is removed even when the target stem already has one; in that case
        // the moved reading is dropped and the existing one stays.
        if (EquationReadings.Remove(fromStem, out var reading) && !EquationReadings.ContainsKey(toStem))
            EquationReadings[toStem] = reading with { Document = toStem };
    }

    /// <summary>Every document's equation readings, keyed by the document they were read from.</summary>
    public Dictionary<string, EquationReading> EquationReadings { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Bolt circles the agent measured off the part (model space, mm).</summary>
    public List<MeasuredBoltCircle> MeasuredBoltCircles { get; } = new();

    /// <summary>Hole-to-hole distances the agent measured off the part (model space, mm).</summary>
    public List<double> MeasuredDistancesMm { get; } = new();
}
