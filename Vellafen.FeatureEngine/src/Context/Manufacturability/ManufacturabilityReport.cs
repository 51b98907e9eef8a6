using System.Collections.Generic;

namespace Vellafen.FeatureEngine.Context.Manufacturability;

/// <summary>
/// What one manufacturability read found.
/// </summary>
public sealed class ManufacturabilityReport
{
    /// <summary>
    /// The mold pull direction the rules judged against. Unit, unscaled.
    /// </summary>
    public required double[] PullDirection { get; init; } = [];

    /// <summary>The required draft angle the draft rule judged against, in degrees.</summary>
    public required double RequiredDraftDeg { get; init; }

    /// <summary>
    /// One entry per input body, in the caller's order.
    /// </summary>
    public List<BodyManufacturability> Bodies { get; } = [];

    /// <summary>
    /// Host reads that came back unreadable, keyed by body and face
    /// (body[b].face[f] and the like), capped at MaxRecordedFaults so one
    /// pathological part cannot grow the report.
    /// </summary>
    public List<ReadFault> Faults { get; } = [];

    /// <summary>
    /// After 40 faults further ones are dropped without any mark, so a full list does not mean
    /// there were exactly 40.
    /// </summary>
    public const int MaxRecordedFaults = 40;

    /// <summary>True when any body had more faces than ManufacturabilityAnalyzer.MaxFacesPerBody and was cut to its first that many in the host's order.</summary>
    public bool FacesTrimmed { get; set; }

    /// <summary>
    /// Why some faces carry no verdicts while the analysis still returned
    /// successfully. Null when every face was measured.
    /// </summary>
    public string? Caveat { get; set; }

    public void NoteFault(string key, string reason)
    {
        // Faults beyond the cap are dropped, not counted.
        if (Faults.Count >= MaxRecordedFaults)
        {
            return;
        }
        Faults.Add(new ReadFault(key, reason));
    }
}

/// <summary>
/// Key names where the read failed, such as body[0].face[3].area; Reason holds the host's message
/// or a fixed explanation.
/// </summary>
public readonly record struct ReadFault(string Key, string Reason);
