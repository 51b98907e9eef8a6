/*
 * Declares the interfaces the drawing pipeline uses for QA checkpoints, passes and repairs, for
 * replicating stored drawings onto a model, for visual review, and for the learning, reading and
 * typing clients of reference standards. DrawingSpanSink is a delegate that receives one named
 * step together with its input, output, outcome, start time and step index.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Learning;
using Vellafen.Drawings.Qa;
using Vellafen.Drawings.Reference;
using Vellafen.Drawings.Replica;
using Vellafen.Drawings.Session;

namespace Vellafen.AddIn.Core.Drawings
{
    /// <summary>
    /// A sink with a void return. Success arrives as a bool, and the error as a separate string
    /// next to it, so the callee has to read both to tell how a step ended.
    /// </summary>
    internal delegate void DrawingSpanSink(string name, string input, string output, bool success, string error, long startMs, int stepIndex);

    /// <summary>
    /// TakeAsync makes a checkpoint for a round. PutBackAsync and Release both take that
    /// checkpoint. PutBackAsync reports through a bool whether it was put back, and Release is
    /// synchronous.
    /// </summary>
    public interface IDrawingQaCheckpoints
    {
        Task<DrawingCheckpoint> TakeAsync(int round, CancellationToken cancellationToken);
        Task<bool> PutBackAsync(DrawingCheckpoint checkpoint, CancellationToken cancellationToken);
        void Release(DrawingCheckpoint checkpoint);
    }

    public interface IDrawingQaPass
    {
        Task<DrawingQaPass> InspectAsync(DrawingVisualReview judgedEarlier, CancellationToken cancellationToken);
    }

    public interface IDrawingQaRepairs
    {
        /// <summary>
        /// Plan is synchronous and returns the ReadabilityRepair list that ApplyAsync takes, along
        /// with a layout snapshot. ApplyAsync returns the RefinementEdits that resulted.
        /// </summary>
        IReadOnlyList<ReadabilityRepair> Plan(DrawingQaPass pass, CancellationToken cancellationToken);
        Task<IReadOnlyList<RefinementEdit>> ApplyAsync(IReadOnlyList<ReadabilityRepair> repairs, DrawingLayoutSnapshot sheet, CancellationToken cancellationToken);
    }

    public interface IDrawingReplication
    {
        Task<StoredReplica> StoredForAsync(string modelPath, CancellationToken cancellation);
        Task<ReplicaSelection> SelectAsync(IReadOnlyList<AttachedReference> attached, string modelPath, CancellationToken cancellation);
        Task<ReplicaCandidates> CandidatesAsync(IReadOnlyList<AttachedReference> attached, IReadOnlyList<string> modelPaths, CancellationToken cancellation);
        ReplicaMatch Confirm(StoredReplica stored, string modelPath, CancellationToken cancellation);
        /// <summary>
        /// SlotFor and Confirm are synchronous, unlike the lookups above. Run's progress callback
        /// defaults to null, so a caller may leave it out.
        /// </summary>
        GeneratedSlot SlotFor(string modelPath, WhenVellafensDrawingExists policy, ReplaceConsent consent, string referenceFingerprint);
        ReplicaResult Run(StoredReplica replica, DrawingWriteTarget.Generated target, CancellationToken cancellation, Action<LocalizedText> progress = null);
    }

    public interface IDrawingVisualReviewer
    {
        Task<DrawingVisualReviewResult> ReviewAsync(DrawingVisualReviewRequest request, CancellationToken cancellationToken = default);
    }

    public interface IReferenceLearningClient
    {
        /// <summary>
        /// Every method defaults its CancellationToken, so a call that omits it cannot be
        /// cancelled.
        /// </summary>
        Task<DrawingStandardClient.ActiveStandardResult> GetActiveStandardAsync(CancellationToken ct = default);
        Task<DrawingStandardClient.ActiveStandardRows> GetActiveStandardRowsAsync(CancellationToken ct = default);
        Task<DrawingStandardClient.ActiveStandardResult> GetStandardAsync(string standardId, CancellationToken ct = default);
        Task<DrawingStandardClient.StandardSaveResult> SaveWithOutcomeAsync(CompanyDrawingStandard standard, CancellationToken ct = default);
        /// <summary>
        /// Takes a fingerprint alongside the file's name and local path, and returns a string.
        /// </summary>
        Task<string> UploadReferenceFileAsync(string standardId, string fingerprint, string fileName, string localPath, CancellationToken ct = default);
        Task<DrawingStandardClient.RuleMiningResult> MineRulesAsync(string standardId, CancellationToken ct = default);
        Task<bool> DeleteArtifactAsync(string standardId, string artifactId, CancellationToken ct = default);
    }

    public interface IReferenceLearningSubsystem
    {
        Task<CompanyDrawingStandard> LearnStandardAsync(ReferenceDrawingPackage package, CancellationToken cancellationToken = default, LearnProgress progress = null);
    }

    internal interface IReferenceReadingClient
    {
        Task<ReadingsAnswer> GetReadingsAsync(string standardId, CancellationToken ct);
        Task<string> RequestReextractionAsync(string standardId, ReextractionRequest request, CancellationToken ct);
    }

    /// <summary>
    /// ListArtifactsAsync returns the ListedArtifact type that IStandardFileWrites.RecordAsync
    /// accepts. DownloadArtifactAsync takes a target directory and returns a string.
    /// </summary>
    internal interface IReferenceTypingClient
    {
        Task<IReadOnlyList<ListedArtifact>> ListArtifactsAsync(string standardId, CancellationToken ct = default);
        Task<string> DownloadArtifactAsync(string standardId, string artifactId, string fileName, string directory, CancellationToken ct = default);
        Task<DrawingStandardClient.StandardWrite> RetypeFromItsModelAsync(string standardId, string artifactId, string partType, string drawnModel, CancellationToken ct = default);
    }
}
