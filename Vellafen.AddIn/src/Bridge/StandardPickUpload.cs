using Vellafen.AddIn.Core.Drawings;
using Vellafen.AddIn.Utils;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// Uploads the files picked for a drawing standard: each model with its drawings, then the templates. It reports
/// every file's state as it goes.
/// </summary>
/// <remarks>
/// Refusals are reported first. Then every file to be sent is marked "uploading" before the first upload starts.
/// </remarks>
internal sealed class StandardPickUpload
{
    /// <summary>One file sent, with the typing the roll already knows.</summary>
    public delegate Task<DrawingStandardClient.ArtifactUploadOutcome> UploadFile(string path, ArtifactTyping typing);

    private readonly UploadFile _upload;
    private readonly Func<string, Task<bool>> _withdraw;
    private readonly Func<PickFileStatus, Task> _report;

    /// <summary>`withdraw` takes back one saved copy — the shelf passes <see cref="DrawingStandardClient.DeleteArtifactAsync"/>.</summary>
    public StandardPickUpload(UploadFile upload, Func<string, Task<bool>> withdraw, Func<PickFileStatus, Task> report)
    {
        _upload = upload ?? throw new ArgumentNullException(nameof(upload));
        _withdraw = withdraw ?? throw new ArgumentNullException(nameof(withdraw));
        _report = report ?? throw new ArgumentNullException(nameof(report));
    }

    /// <summary>Uploads into the standard of the given scope, under that scope's lease.</summary>
    public static StandardPickUpload Into(DrawingStandardClient standards, DrawingArtifactScope scope,
        Func<PickFileStatus, Task> report)
    {
        ArgumentNullException.ThrowIfNull(standards);
        ArgumentNullException.ThrowIfNull(scope);
        return new StandardPickUpload(
            (path, typing) => standards.UploadArtifactAsync(scope.StandardId, Path.GetFileName(path),
                path, scope.Lease.Ended, typing),
            artifactId => standards.DeleteArtifactAsync(scope.StandardId, artifactId),
            report);
    }

    public async Task<IReadOnlyList<DrawingArtifactUpload>> RunAsync(StandardReferencePick pick,
        Func<PickedReferences> classify, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(pick);
        ArgumentNullException.ThrowIfNull(classify);
        foreach (var refused in pick.Refused)
            await _report(new PickFileStatus(refused.Path, "failed", refused.Reason, NamesakePath: refused.NamesakePath))
                .ConfigureAwait(false);
        // Every file to be sent is reported as uploading up front, model first and then its
        // drawings, then the templates, so the list shows the whole batch before the first upload
        // begins.
        foreach (var path in pick.Pairs.SelectMany(pair => pair.DrawingPaths.Prepend(pair.ModelPath)).Concat(pick.Templates))
            await _report(new PickFileStatus(path, "uploading", null)).ConfigureAwait(false);
        // Checked only after all statuses are out, so a cancelled batch still lists every file but
        // sends none.
        ct.ThrowIfCancellationRequested();
        // Classified once per batch, and only when there is a pair to classify.
        var classified = pick.Pairs.Count == 0 ? PickedReferences.None : classify();

        var uploads = new List<DrawingArtifactUpload>();
        foreach (var pair in pick.Pairs)
        {
            uploads.AddRange(await UploadPairAsync(pair, classified, ct).ConfigureAwait(false));
        }

        foreach (var template in pick.Templates)
        {
            // Templates carry no typing and no refusal, so each one is always sent.
            uploads.Add(await UploadHeldAsync(template, null, null, ct).ConfigureAwait(false));
        }

        return uploads;
    }

    /// <summary>One model with its pinned drawings, uploaded and reported. A model none of whose drawings was saved is taken back out.</summary>
    private async Task<IReadOnlyList<DrawingArtifactUpload>> UploadPairAsync(StandardReferencePair pair,
        PickedReferences classified, CancellationToken ct)
    {
        // The pair keys are stamped on the model's result so the roll can tie its drawings back to
        // it.
        var model = (await UploadTypedAsync(pair.ModelPath, classified, ct).ConfigureAwait(false)) with
        {
            PairKeys = pair.PairKeys,
        };
        if (!model.Saved)
        {
            // Without the model none of its drawings is sent.
            return new[] { model }
                .Concat(await NotAttemptedAsync(pair.DrawingPaths, WhyItsDrawingsWereNotSent(classified.RefusalFor(pair.ModelPath))).ConfigureAwait(false))
                .ToList();
        }

        var drawings = new List<DrawingArtifactUpload>();
        foreach (var drawing in pair.DrawingPaths)
            drawings.Add(await UploadTypedAsync(drawing, classified, ct).ConfigureAwait(false));
        // A model that was already held is kept even when none of its drawings was saved, because
        // the copy belongs to an earlier upload.
        if (model.AlreadyHeld || drawings.Any(drawing => drawing.Saved))
            return drawings.Prepend(model).ToList(); // only a pair with nothing to attach comes back out
        // When the model cannot be taken back out, it is returned as saved and its status stays
        // "saved".
        if (!await WithdrawnAsync(model).ConfigureAwait(false))
            return drawings.Prepend(model).ToList();
        // Only a withdrawn model is reported again, and this report overrides the "saved" one it
        // got when it was uploaded.
        await _report(new PickFileStatus(model.Path, "failed", "pair_not_saved")).ConfigureAwait(false);
        return drawings.Prepend(model.Withdrawn()).ToList();
    }

    /// <summary>
    /// Why a model's drawings were not sent: the model's own refusal when it was one, "pair_not_saved" otherwise.
    /// </summary>
    private static PickRefusal WhyItsDrawingsWereNotSent(PickRefusal? modelRefusal)
        => modelRefusal is { } refusal && DrawingStandardUploadFailures.IsRefusal(refusal.Reason)
            ? refusal
            : new PickRefusal("pair_not_saved");

    private async Task<IReadOnlyList<DrawingArtifactUpload>> NotAttemptedAsync(
        IReadOnlyList<string> drawings, PickRefusal why)
    {
        var notAttempted = new List<DrawingArtifactUpload>();
        foreach (var drawing in drawings)
        {
            await _report(new PickFileStatus(drawing, "failed", why.Reason, NamesakePath: why.NamesakePath)).ConfigureAwait(false);
            // A drawing that was not sent has no artifact id, but it is still marked learnable by
            // its own name.
            notAttempted.Add(new DrawingArtifactUpload(drawing, Path.GetFileName(drawing),
                ArtifactId: null, DrawingReferenceKinds.IsLearnable(drawing), why.Reason) { NamesakePath = why.NamesakePath });
        }
        return notAttempted;
    }

    /// <summary>Takes a model's copy back out; non-fatal when it cannot.</summary>
    private async Task<bool> WithdrawnAsync(DrawingArtifactUpload model)
    {
        // A model with no artifact id cannot be withdrawn, so it falls through to the warning
        // below and counts as not withdrawn.
        try { if (model.ArtifactId is { } id && await _withdraw(id).ConfigureAwait(false)) return true; }
        catch (Exception e) { Logger.Warn($"[Settings] '{model.FileName}' stayed in the standard although no drawing of it was saved, " + $"because taking it back out threw {e.GetType().Name}: {e.Message}"); return false; }
        Logger.Warn($"[Settings] '{model.FileName}' stayed in the standard although no drawing of it was saved");
        return false;
    }

    private Task<DrawingArtifactUpload> UploadTypedAsync(string path, PickedReferences classified, CancellationToken ct)
        => UploadHeldAsync(path, classified.TypingOf(path), classified.RefusalFor(path), ct);

    private async Task<DrawingArtifactUpload> UploadHeldAsync(string path,
        ArtifactTyping? typing, PickRefusal? refused, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var fileName = Path.GetFileName(path);
        DrawingStandardClient.ArtifactUploadOutcome outcome;
        try
        {
            // A refused file is never sent; it takes the same report path as a failed upload, with
            // the refusal as its reason.
            outcome = refused is null
                ? await _upload(path, typing).ConfigureAwait(false)
                : DrawingStandardClient.ArtifactUploadOutcome.Failure(refused.Reason);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception e)
        {
            Logger.Error($"[Settings] artifact upload threw for '{fileName}': {e.Message}");
            // A reason the failure list names, so a transport fault is not catalogued as a request that was refused.
            outcome = DrawingStandardClient.ArtifactUploadOutcome.Failure("network");
        }

        await _report(new PickFileStatus(path, outcome.Ok ? "saved" : "failed",
            outcome.FailureReason, outcome.Refusal?.Limit, NamesakePath: refused?.NamesakePath)).ConfigureAwait(false);
        return new DrawingArtifactUpload(path, fileName,
            outcome.Saved?.ArtifactId, DrawingReferenceKinds.IsLearnable(fileName), outcome.FailureReason,
            outcome.Refusal?.Limit)
        { AlreadyHeld = outcome.Saved?.AlreadyExisted ?? false, NamesakePath = refused?.NamesakePath };
    }

}
