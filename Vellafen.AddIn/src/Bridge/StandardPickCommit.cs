using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.Drawings;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// The half of the pick that talks to the standards service: uploading, learning,
/// swapping and creating a new standard.
/// </summary>
internal sealed class StandardPickCommit
{
    private readonly IStandardPickWrites _writes;
    private readonly StandardFiles _files;

    public StandardPickCommit(IStandardPickWrites writes)
    {
        _writes = writes ?? throw new ArgumentNullException(nameof(writes));
        _files = new StandardFiles(writes);
    }

    /// <summary>
    /// The whole of a pick, in this order:
    /// <list type="number">
    /// <item>the additions, under the scope that names them;</item>
    /// <item>each swap;</item>
    /// <item>the settling of the result;</item>
    /// <item>the new standard, if one was asked for.</item>
    /// </list>
    /// </summary>
    public async Task<IReadOnlyList<CommittedPick>> RunAsync(
        DrawingArtifactScope scope,
        ReferenceCommit commit)
    {
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(commit);

        // An empty pick with no refusals returns a result without calling the service, so the
        // swaps below then find no drawing and do nothing.
        CommittedPick added = await AddAsync(scope, commit.Here).ConfigureAwait(false);
        // Swaps run on the result of the additions, because each swap looks up its drawing among
        // the uploads just made; a drawing not uploaded here is skipped.
        CommittedPick swapped = await SwappedAsync(scope, commit.Replacing, added).ConfigureAwait(false);

        List<CommittedPick> committed = new()
        {
            await new ReferenceTypeSettling(_writes).SettledAsync(scope, swapped).ConfigureAwait(false)
        };

        if (commit.NewStandard is { } asked)
        {
            // The new standard is the last step and is not started once the lease has ended, so a
            // sign-out never leaves a standard created after the existing one was settled.
            scope.Lease.Ended.ThrowIfCancellationRequested();
            committed.Add(await AddToANewStandardAsync(scope, asked, commit.CreationKey).ConfigureAwait(false));
        }

        return committed;
    }

    private async Task<CommittedPick> AddAsync(DrawingArtifactScope scope, StandardReferencePick pick)
    {
        // A pick that uploads nothing still goes to the service when it has refusals, so those
        // refusals come back in the result.
        if (pick.UploadsNothing && pick.Refused.Count == 0)
        {
            return new CommittedPick(
                Array.Empty<DrawingArtifactUpload>(),
                Array.Empty<RefusedReference>(),
                PickLearn.NotAttempted);
        }

        IReadOnlyList<DrawingArtifactUpload> uploads = await _writes.UploadAsync(scope, pick).ConfigureAwait(false);
        // Each service call is followed by a lease check, so a sign-out between upload and
        // learning stops before the learner sees files from an ended session.
        scope.Lease.Ended.ThrowIfCancellationRequested();

        PickLearn learn = await _writes.LearnAsync(scope, uploads).ConfigureAwait(false);
        scope.Lease.Ended.ThrowIfCancellationRequested();

        return new CommittedPick(uploads, pick.Refused, learn);
    }

    /// <summary>
    /// Applies each swap: a saved and learned drawing removes the references it replaces;
    /// any other drawing is withdrawn, and its model with it where nothing else uses it.
    /// </summary>
    private async Task<CommittedPick> SwappedAsync(
        DrawingArtifactScope scope,
        IReadOnlyList<ReplacedReferences> replacing,
        CommittedPick added)
    {
        // A copy, so replacing entries by index never changes the uploads of the result passed in.
        List<DrawingArtifactUpload> uploads = added.Uploads.ToList();

        foreach (ReplacedReferences replace in replacing)
        {
            int drawingAt = uploads.FindIndex(upload => SamePath(upload.Path, replace.DrawingPath));
            if (drawingAt < 0)
            {
                continue;
            }

            DrawingArtifactUpload drawing = uploads[drawingAt];
            IReadOnlyList<string> kept = replace.Held.Select(held => held.DisplayName).ToList();

            // The old references are removed only when the drawing was both saved and learned;
            // otherwise they stay and the new drawing is withdrawn instead.
            if (drawing.Saved && added.Learn.Outcome.Learned(drawing.FileName))
            {
                DrawingArtifactUpload held = drawing with
                {
                    Replaced = await _files.RemovedAsync(scope, replace.Held).ConfigureAwait(false)
                };

                uploads[drawingAt] = held;
                continue;
            }

            DrawingArtifactUpload withdrawn = await WithdrawnAsync(scope, drawing, added.Learn.Outcome).ConfigureAwait(false);
            // The names of the held references are recorded on a withdrawn drawing, so the result
            // shows which ones stay in place of it.
            withdrawn = withdrawn with { Kept = kept };
            uploads[drawingAt] = withdrawn;

            // The model is looked up after the drawing is replaced in the list, so it is judged
            // against the drawing's withdrawn state and its reason.
            await WithdrawItsModelAsync(scope, uploads, drawingAt, uploads[drawingAt].Reason)
                .ConfigureAwait(false);
        }

        // Verdict is carried over as it is; only the uploads change.
        return added with { Uploads = uploads, Verdict = added.Verdict };
    }

    /// <summary>
    /// Withdraws a drawing that was uploaded but not kept, deleting its file unless the
    /// learner refused it.
    /// </summary>
    private async Task<DrawingArtifactUpload> WithdrawnAsync(
        DrawingArtifactScope scope,
        DrawingArtifactUpload drawing,
        DrawingReferenceLearnOutcome learn)
    {
        // A drawing with no artifact id, or one the standard already held, has no file of this
        // pick to delete and is returned unchanged.
        if (drawing is null || drawing.ArtifactId is null || drawing.AlreadyHeld)
        {
            return drawing!;
        }

        string? artifactId = drawing.ArtifactId;

        // A reason the upload already carries wins over the learner's code for the file.
        string code = drawing.Reason ?? learn.UnlearnedCode(drawing.FileName);

        if (!WithdrawnByTheLearner(code))
        {
            await _files.DeletedAsync(scope, artifactId!).ConfigureAwait(false);
        }

        return drawing.WithdrawnFor(code);
    }

    /// <summary>
    /// Whether the reason is a refusal, in which case the file is not deleted.
    /// </summary>
    private static bool WithdrawnByTheLearner(string code) =>
        Vellafen.Shared.DrawingStandardUploadFailures.IsRefusal(code);

    private async Task WithdrawItsModelAsync(
        DrawingArtifactScope scope,
        List<DrawingArtifactUpload> uploads,
        int drawingAt,
        string? why)
    {
        DrawingArtifactUpload drawing = uploads[drawingAt];
        // The model is found by its pair keys holding the drawing's file name without extension,
        // compared without case, so "A.SLDDRW" matches a key of "a".
        int at = uploads.FindIndex(upload =>
            DrawingReferenceKinds.PairsWithADrawing(upload.FileName) &&
            upload.PairKeys.Contains(Stem(drawing.Path), StringComparer.OrdinalIgnoreCase));
        if (at < 0 || uploads[at].ArtifactId is not { } artifactId || uploads[at].AlreadyHeld)
        {
            return;
        }

        DrawingArtifactUpload model = uploads[at];

        // A model that a saved drawing still uses is kept.
        bool stillServed = uploads.Any(upload => upload.Saved
            && !DrawingReferenceKinds.PairsWithADrawing(upload.FileName)
            && model.PairKeys.Contains(Stem(upload.Path), StringComparer.OrdinalIgnoreCase));

        if (stillServed)
        {
            return;
        }

        // A refusal by the learner is passed on to the model without deleting its file, the same
        // rule the drawing follows.
        if (why is not null && WithdrawnByTheLearner(why))
        {
            uploads[at] = model.WithdrawnFor(why);
        }
        else
        {
            await _files.DeletedAsync(scope, artifactId).ConfigureAwait(false);
            uploads[at] = model.WithdrawnFor("model_without_drawing");
        }
    }

    private async Task<CommittedPick> AddToANewStandardAsync(
        DrawingArtifactScope scope,
        NewStandardPick asked,
        string creationKey)
    {
        // A standard that was already made is used as it is, without asking the service again.
        StandardCreation created = asked.MadeAs is { } madeAs
            ? new StandardCreation.Created(madeAs)
            : await _writes.CreateAsync(scope, asked.Name, creationKey).ConfigureAwait(false);

        if (created is not StandardCreation.Created { StandardId: var standardId })
        {
            // A result that is neither created nor refused is reported as "server_error".
            StandardRefusal refusal = (created as StandardCreation.Refused)?.Refusal
                ?? new StandardRefusal("server_error");

            // Every reference on this pick carries the refusal of the standard that was not created.
            List<DrawingArtifactUpload> abandoned = asked.Pick.Pairs
                .SelectMany(pair => pair.DrawingPaths.Prepend(pair.ModelPath))
                .Select(path => new DrawingArtifactUpload(
                    path,
                    System.IO.Path.GetFileName(path),
                    null,
                    DrawingReferenceKinds.IsLearnable(path),
                    refusal.Reason,
                    refusal.Limit))
                .ToList();

            return new CommittedPick(abandoned, Array.Empty<RefusedReference>(), PickLearn.NotAttempted);
        }

        // The pick is added under a copy of the scope that points at the new standard; the
        // original scope is left unchanged.
        DrawingArtifactScope newStandard = scope with { StandardId = standardId };
        CommittedPick added = await AddAsync(newStandard, asked.Pick).ConfigureAwait(false);

        // Only a standard this pick created is deleted, and only where it holds no drawing.
        if (asked.MadeAs == null && await HoldsNoDrawingAsync(newStandard).ConfigureAwait(false) &&
            await StandardDeletedAsync(newStandard).ConfigureAwait(false))
        {
            return added;
        }

        return added with
        {
            Uploads = added.Uploads
                .Select(upload => DrawingReferenceKinds.PairsWithADrawing(upload.FileName)
                    ? upload
                    : upload with { NewStandard = new CreatedStandard(standardId, asked.Name) })
                .ToList()
        };
    }

    private async Task<bool> HoldsNoDrawingAsync(DrawingArtifactScope scope)
    {
        IReadOnlyList<ListedArtifact>? listed = await _files.ListedAsync(scope).ConfigureAwait(false);

        // Unknown is treated as held: a standard whose artifacts could not be listed is
        // not deleted.
        return listed is not null && !listed.Any(row => StandardFiles.IsOfRole(row, "drawing"));
    }

    /// <summary>
    /// Best-effort: a failed delete is logged and reported as not deleted.
    /// </summary>
    private async Task<bool> StandardDeletedAsync(DrawingArtifactScope scope)
    {
        // Built before the attempt so the same text serves the warning and the failure passed to
        // AttemptAsync.
        string failure = $"the new standard '{scope.StandardId}' holds no drawing and was not deleted";

        return await StandardFiles.AttemptAsync(scope, async () =>
        {
            if (await _writes.DeleteStandardAsync(scope).ConfigureAwait(false))
            {
                return true;
            }

            Vellafen.AddIn.Utils.Logger.Warn("[Settings] " + failure);
            return false;
        }, false, failure).ConfigureAwait(false);
    }

    private static bool SamePath(string left, string right) =>
        string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    private static string Stem(string path) => Path.GetFileNameWithoutExtension(path);
}
