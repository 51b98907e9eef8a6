using Vellafen.Drawings.Contracts.Ddm;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Replica;

/// <summary>
/// The replica writes a <i>new</i> drawing from the reference's DDM
/// (<see cref="ReplicaRequest.Reference"/>) and compares what it wrote with the reference, element by
/// element.
/// </summary>
public static class ReplicaExecutor
{
    /// <summary>
    /// The name a replica run goes by.
    /// </summary>
    public const string Tool = "replica";
    /// <summary>
    /// Returns null when some view of the reference draws the model at modelPath, otherwise the
    /// reason it does not.
    /// </summary>
    public static string? NotThisModel(DrawingDocumentModel reference, string modelPath)
    {
        // Views with a blank model file are skipped, and names differing only in case count once.
        List<string> models = reference.Views.Select(v => v.RefModelFile)
            .Where(f => !string.IsNullOrWhiteSpace(f)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // A reference with no model in any view can never match, so it is refused outright.
        if (models.Count == 0)
            return $"'{reference.File}' names no model in any view";
        // Only the file name is compared, so the same model under another folder still matches.
        string model = Path.GetFileName(modelPath);
        return models.Any(f => string.Equals(f, model, StringComparison.OrdinalIgnoreCase))
            ? null
            : $"'{reference.File}' draws {string.Join(", ", models)}, not {model}";
    }

    /// <summary>Builds the replica and compares it, running every stage in turn.</summary>
    public static ReplicaResult Run(ISldWorks sw, ReplicaRequest request) => Start(sw, request).Run(stage => stage.Run(), CancellationToken.None);

    /// <summary>Starts a run the caller moves forward one stage at a time.</summary>
    public static ReplicaRun Start(ISldWorks sw, ReplicaRequest request)
    {
        // Both are checked here, before a run exists, so a stage never starts on a null host or
        // request.
        ArgumentNullException.ThrowIfNull(sw);
        ArgumentNullException.ThrowIfNull(request);
        return new ReplicaRun(sw, request);
    }
}
