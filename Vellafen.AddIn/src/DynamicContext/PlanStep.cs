using System;
using System.Collections.Generic;
using System.Linq;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Evidence that a modeling tool created a feature: the mutation identity, the
/// feature's name, the tool, the document and the step it served.
/// <see cref="Unidentified"/> is the evidence with an empty identity.
/// </summary>
public readonly record struct PlanMutationEvidence(
    string MutationId,
    string FeatureName,
    string ToolName,
    string DocumentKey = null,
    int? StepServed = null)
{
    /// <summary>
    /// Evidence that names no mutation identity: an empty
    /// <see cref="MutationId"/> and no feature name.
    /// </summary>
    public static PlanMutationEvidence Unidentified(string toolName = null) =>
        new(string.Empty, null, toolName);

    /// <summary>
    /// Whether this evidence names the committed feature <paramref name="feature"/>:
    /// the identity itself, or the feature name within the same document.
    /// </summary>
    public bool Built(CommittedFeature feature) =>
        string.Equals(MutationId, feature.MutationId, System.StringComparison.Ordinal)
        || (!string.IsNullOrWhiteSpace(FeatureName)
            && string.Equals(FeatureName, feature.Name, System.StringComparison.OrdinalIgnoreCase)
            && string.Equals(DocumentKey, feature.DocumentKey, System.StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// Geometry plus placement that goes with a feature's <see cref="PlanCapability"/>
/// kind: where on the part it goes, how big and how many.
///
/// A spec whose every field is empty is legal and means no more than the kind; the
/// <see cref="IsEmpty"/> check tells that case apart.
/// </summary>
public sealed record PlanStepSpec(
    string TargetPlaneOrFace = null,
    IReadOnlyList<double> DimensionsMm = null,
    IReadOnlyList<double> ExtentsMm = null,
    int? Instances = null)
{
    /// <summary>Nothing stated beyond possibly the kind.</summary>
    public bool IsEmpty =>
        string.IsNullOrWhiteSpace(TargetPlaneOrFace) && Instances == null &&
        (DimensionsMm == null || DimensionsMm.Count == 0) &&
        (ExtentsMm == null || ExtentsMm.Count == 0);

    /// <summary>
    /// Whether this spec states the same thing as <paramref name="other"/> — the
    /// same plane or face, the same dimensions, the same extents, the same
    /// multiplicity.
    /// </summary>
    public bool Describes(PlanStepSpec other) =>
        other != null &&
        string.Equals(TargetPlaneOrFace, other.TargetPlaneOrFace, StringComparison.Ordinal) &&
        Instances == other.Instances &&
        (DimensionsMm ?? []).SequenceEqual(other.DimensionsMm ?? []) &&
        (ExtentsMm ?? []).SequenceEqual(other.ExtentsMm ?? []);
}

/// <summary>
/// One unit of work in a session plan: a feature to build, a check to run.
///
/// A step may carry the kind of geometry it builds (<see cref="Kind"/>) and its
/// placement and sizes (<see cref="Spec"/>). <see cref="Id"/> is fixed for the
/// step's life.
/// </summary>
public sealed class PlanStep
{
    public PlanStep(int id, string text, PlanStepStatus status, string note = null,
        IReadOnlyList<int> dependsOn = null, PlanStepSpec spec = null,
        PlanCapability kind = PlanCapability.None)
    {
        // Id is set once here and has no setter, keeping it fixed for the step's life.
        Id = id;
        // Null text becomes empty so readers of Text never need a null check.
        Text = text ?? "";
        Status = status;
        Note = note;
        // Null dependencies become an empty list, meaning the step is ready from the start.
        DependsOn = dependsOn ?? [];
        // Spec stays null when not given; it is not replaced by an empty spec, so null and IsEmpty
        // are distinct cases.
        Spec = spec;
        // Defaults to None, the kind for steps that build no geometry.
        Kind = kind;
    }

    public int Id { get; }
    /// <summary>
    /// Setters are internal so only this assembly can move a step through its states.
    /// </summary>
    public string Text { get; internal set; }
    /// <summary>
    /// When leaving Blocked, take the new note from NoteCarriedInto so the block's reason does not
    /// linger.
    /// </summary>
    public PlanStepStatus Status { get; internal set; }

    /// <summary>Why the step is blocked, or what failed. Null otherwise.</summary>
    public string Note { get; internal set; }

    /// <summary>
    /// The reason this step was put back to Pending after once being
    /// completed, or null when it never was.
    /// </summary>
    public string ReopenedBecause { get; internal set; }

    /// <summary>
    /// The note a step should carry into the status <paramref name="next"/>.
    /// Any move away from Blocked answers the block, so the note is dropped;
    /// otherwise the current note is kept.
    /// </summary>
    public string NoteCarriedInto(PlanStepStatus next) =>
        Status == PlanStepStatus.Blocked && next != PlanStepStatus.Blocked ? null : Note;

    /// <summary>
    /// Ids of the steps this step needs finished before work may begin on it. A
    /// step with none is ready from the start.
    /// </summary>
    public IReadOnlyList<int> DependsOn { get; internal set; }

    /// <summary>
    /// The geometry this step builds: a plane or face, and the dimensions and
    /// extents. Null when none was stated.
    /// </summary>
    public PlanStepSpec Spec { get; internal set; }

    /// <summary>
    /// The shape of geometry this step builds, or <see cref="PlanCapability.None"/>
    /// when it builds none (a save, an inspection, advice).
    /// </summary>
    public PlanCapability Kind { get; internal set; }

    /// <summary>
    /// The id of the one feature mutation authorized to serve this step, or null
    /// when none is bound.
    /// </summary>
    public string BoundMutationId { get; internal set; }

    /// <summary>
    /// The name the committed feature took in the document. Null when the name is
    /// unknown.
    /// </summary>
    public string BuiltFeatureName { get; internal set; }

    /// <summary>
    /// The document revision in which this step was completed. Null while the step
    /// has not been completed.
    /// </summary>
    public int? CompletedInRevision { get; internal set; }

    /// <summary>
    /// The file path the document held when this step completed. Null when the
    /// document had no path.
    /// </summary>
    public string BuiltInDocument { get; internal set; }
}
