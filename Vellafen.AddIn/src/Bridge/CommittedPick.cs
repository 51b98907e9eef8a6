using Vellafen.AddIn.Core.Drawings;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// A committed pick: the references to upload, the refused ones, and what learning them did, with the
/// verdict an Add answers and the rows to write derived from them.
/// </summary>
internal sealed record CommittedPick(
    IReadOnlyList<DrawingArtifactUpload> Uploads,
    IReadOnlyList<RefusedReference> Refused,
    PickLearn Learn)
{
    /// <summary>
    /// Computed once when the record is built; a "with" copy that changes Uploads, Refused or Learn
    /// keeps the old verdict unless Verdict is set too.
    /// </summary>
    public DrawingReferenceAddVerdict Verdict { get; init; } =
        DrawingReferenceAddPolicy.Verdict(Uploads, Refused.Count, Learn.State, Learn.Outcome);

    /// <summary>
    /// The rows to write: the uploads followed by the refusals, with the parts the learn left modified
    /// applied to them.
    /// </summary>
    public IEnumerable<DrawingArtifactUpload> Rows =>
        PartsLeftModified.On(Uploads.Concat(Refused.Select(DrawingArtifactUpload.Refused)).ToList(),
            Learn.LeftModified);

    /// <summary>
    /// The paths of learnable uploads that were not learned because they were unusable.
    /// </summary>
    public IEnumerable<string> RefusedAsUnusable =>
        Uploads
            .Where(upload => upload.Learnable
                && !Learn.Outcome.Learned(upload.FileName)
                && Learn.Outcome.UnlearnedCode(upload.FileName) == "reference_unusable")
            .Select(upload => upload.Path);

    /// <summary>
    /// The standard this pick created, if any row carried one.
    /// </summary>
    public string MadeStandardId =>
        Uploads.Select(upload => upload.NewStandard?.StandardId).OfType<string>().FirstOrDefault();

    public ReferenceTypeSettlement Settlement { get; init; }
}
