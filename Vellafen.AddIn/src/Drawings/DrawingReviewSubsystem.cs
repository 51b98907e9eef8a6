using System.ComponentModel;
using System.Diagnostics;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.AddIn.Core.Drawings.Review;
using Vellafen.AddIn.Utils;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Contracts.Program;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Qa;
using Vellafen.Drawings.Reference;
using Vellafen.Drawings.Reference.Ddm;
using Vellafen.Drawings.Replica;
using Vellafen.Drawings.Session;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// Judges a drawing that already exists against the standard. Nothing is written: the sheet is
/// read back, the part is read through <see cref="ModelContextProjector"/>, and what they say is
/// turned into the standard's own language by <see cref="DrawingOutcomeBuilder"/>.
/// </summary>
public sealed class DrawingReviewSubsystem
{
  /// DPI the sheet image is rendered at for the judgement.
  public const int SheetImageDpi = 150;

  private readonly ISldWorks _swApp;
  private readonly ISolidWorksThreadDispatcher _solidWorksThread;
  private readonly FeatureTreeExtractor _extractor;
  private readonly IDrawingSubsystem _drawingSubsystem;
  private readonly IDrawingVisualReviewer? _reviewer;

  // One cabinet for every model, read and not written.
  private readonly ReplicaStore _replicas = new();

  public DrawingReviewSubsystem(
    ISldWorks swApp,
    ISynchronizeInvoke? uiInvoke,
    FeatureTreeExtractor? extractor,
    IDrawingSubsystem drawingSubsystem,
    IDrawingVisualReviewer? reviewer = null)
  {
    _swApp = swApp ?? throw new ArgumentNullException(nameof(swApp));
    _solidWorksThread = SolidWorksThreadDispatcher.For(uiInvoke);
    // The extractor may be null on purpose. ResolveModelContext checks for it and then runs
    // without model context.
    _extractor = extractor!;
    _drawingSubsystem = drawingSubsystem ?? throw new ArgumentNullException(nameof(drawingSubsystem));
    _reviewer = reviewer;
  }

  /// <summary>Reads the drawing and measures it. Writes nothing.</summary>
  public async Task<DrawingReviewResult> ReviewAsync(
    DrawingReviewRequest request,
    CancellationToken cancellationToken = default,
    Action<LocalizedText>? onStep = null)
  {
    ArgumentNullException.ThrowIfNull(request);

    onStep?.Invoke(DrawingSteps.CheckingConformance);

    var clock = Stopwatch.StartNew();

    var result = await ReadOnlyAsync(request, () => InspectAsync(request, cancellationToken, onStep), inspected => inspected.Snapshot, cancellationToken).ConfigureAwait(false);

    Report(result, clock.ElapsedMilliseconds);

    return result;
  }

  /// <summary>
  /// The release judge: reads the sheet, resolves the controlling precedent, looks at the sheet,
  /// and decides the verdict.
  /// </summary>
  /// <remarks>
  /// Read-only over the sheet: a sheet that changes beneath the review makes the verdict a refusal
  /// rather than a report judged against a sheet that is no longer there.
  /// </remarks>
  internal async Task<ReleaseReviewResult> ReleaseAsync(
    DrawingReviewRequest request,
    ReleaseReviewSetup setup,
    CancellationToken cancellationToken = default,
    Action<LocalizedText>? onStep = null)
  {
    ArgumentNullException.ThrowIfNull(request);
    ArgumentNullException.ThrowIfNull(setup);

    var clock = Stopwatch.StartNew();

    var released = await ReadOnlyAsync(request, () => ReleaseReviewAsync(request, setup, cancellationToken, onStep), released => released.Snapshot, cancellationToken).ConfigureAwait(false);

    Report(released.Review, clock.ElapsedMilliseconds);

    return released.Review;
  }

  /// <summary>
  /// Runs one read of the drawing and proves the sheet was still the file we read once it is over;
  /// changes made during the read are reported as a refusal instead.
  /// </summary>
  private async Task<T> ReadOnlyAsync<T>(
    DrawingReviewRequest request,
    Func<Task<T>> read,
    Func<T, DrawingLayoutSnapshot> snapshotOf,
    CancellationToken cancellationToken)
  {
    // Read what is on screen, not only what is on disk. A sheet that is open with edits nobody has
    // saved is the truth the review judges.
    SettleBeforeReading(request.DrawingPath);

    // The read proves the sheet does not change while it is read, so the file is pinned around the work.
    var fileBefore = DrawingFileState.Of(request.DrawingPath);

    // The read runs between the two file pins. Anything read outside them would not be covered by
    // the refusal.
    var result = await read().ConfigureAwait(false);

    var snapshotAfter = await _drawingSubsystem.ReadLayoutAsync(request.DrawingPath, request.Plan, request.CreatedViews, cancellationToken).ConfigureAwait(false);

    // The snapshot inside the result was taken at the start of the read and snapshotAfter at its
    // end, so the two together cover the whole read. The file state taken before the read is
    // compared as well, which catches a save that the layout read alone would not show.
    var changes = Changes(fileBefore, DrawingFileState.Of(request.DrawingPath), snapshotOf(result), snapshotAfter);

    // This throws DrawingReviewRefused whenever any change is listed. The result is then never
    // returned, so no verdict reaches the caller for a sheet that moved.
    RefuseWhatChanged(request.DrawingPath, changes);

    return result;
  }

  /// <summary>
  /// The release judgement proper. Everything it reads is read back from the sheet. The looking is
  /// done through <see cref="ReleaseReview"/>.
  /// </summary>
  private async Task<(ReleaseReviewResult Review, DrawingLayoutSnapshot Snapshot)> ReleaseReviewAsync(
    DrawingReviewRequest request,
    ReleaseReviewSetup setup,
    CancellationToken cancellationToken,
    Action<LocalizedText>? onStep)
  {
    var drawingPath = request.DrawingPath;

    onStep?.Invoke(DrawingSteps.ReadingReviewSheet);

    var snapshot = await _drawingSubsystem.ReadLayoutAsync(drawingPath, request.Plan, request.CreatedViews, cancellationToken).ConfigureAwait(false);

    var read = Read(request, snapshot);

    // A drawing that is itself one of the standard's references skips the document read. Its
    // document is then null for the rest of the release review.
    var document = read.Precedent.Relation == ReferenceRelation.IsAReference
      ? null
      : await DocumentModelAsync(drawingPath, cancellationToken).ConfigureAwait(false);

    // Whether THIS sheet is one Vellafen produced.
    var fromVellafen = RunOnUi(() =>
      OpenDocument.At(_swApp, drawingPath) is { } openDocument && DrawingAuthorship.MadeByVellafen(openDocument));

    // The type of the model the sheet shows is asked only when it is wanted.
    var chosen = await setup.References.ChooseAsync(new ReviewReferenceRequest(
      read.Precedent,
      read.Drawn,
      request.Chat,
      setup.Standard,
      NameOf(read.ModelPath),
      () => TypeOf(read.ModelPath),
      document?.ActiveSheet,
      // The part type stamped on the sheet when one is built; an ordinary drawing stamps nothing.
      request.Plan?.Meta.DrawnFrom?.PartType), cancellationToken).ConfigureAwait(false);

    var released = await new ReleaseReview(
      setup.Reviewer,
      new SheetRender((dpi, token) => _drawingSubsystem.RenderSheetPngAsync(drawingPath, dpi, token)),
      null).RunAsync(new ReleaseReviewInput(document, read.Model, snapshot.Issues, fromVellafen, chosen, request.UserRequest), onStep, cancellationToken).ConfigureAwait(false);

    // MissingModel comes from the shared read, not from ReleaseReview. It is set on the finished
    // result so the reply can still name a model it could not reach.
    return (released with
    {
      MissingModel = read.MissingModel
    }, snapshot);
  }

  /// <summary>
  /// The whole standard document of the open drawing, or null when it cannot be read back.
  /// </summary>
  /// <remarks>
  /// An unreadable document changes only which clauses the review can judge, so it is logged and
  /// the judgement carries on rather than failing outright.
  /// </remarks>
  private async Task<DrawingDocumentModel?> DocumentModelAsync(string drawingPath, CancellationToken cancellationToken)
  {
    try
    {
      return await _drawingSubsystem.ReadDocumentModelAsync(drawingPath, DdmReadOptions.AsItStands, cancellationToken).ConfigureAwait(false);
    }
    catch (Exception ex) when (!DrawingTurnStop.Describes(ex))
    {
      Logger.Error("[DrawReview] the sheet could not be read for the review: " + ex.GetType().Name + ": " + ex.Message);

      return null;
    }
  }

  /// <summary>
  /// The type of the part inside <paramref name="modelPath"/>, through
  /// <see cref="PairedModelTyping"/>, or null when the model is not on disk.
  /// </summary>
  private PartTypeDecision? TypeOf(string? modelPath)
  {
    if (string.IsNullOrWhiteSpace(modelPath) || !File.Exists(modelPath))
    {
      return null;
    }

    // Typing needs the model opened on the SolidWorks thread, which is why it is guarded by the
    // on-disk check above.
    return PairedModelTyping.TypeWithin(_solidWorksThread, _swApp, modelPath).Decision;
  }

  /// <summary>
  /// Shows what is on screen, and brings the file up to it when the screen has edits nobody saved.
  /// </summary>
  private void SettleBeforeReading(string drawingPath)
  {
    var settle = RunOnUi(() => DrawingOpenSettle.Settle(_swApp, drawingPath));

    // Only the Flushed and FlushedNoChange outcomes are logged. Every other settle outcome is
    // passed over silently.
    if (settle
    is DrawingSettle.Flushed
    or DrawingSettle.FlushedNoChange)
    {
      Logger.Info(
        $"[DrawReview] '{Path.GetFileName(drawingPath)}' was modified in SolidWorks before the review, " +
        $"so it was brought up to date first: {settle}");
    }
  }

  /// <summary>
  /// Everything that changed between the reads: the file on disk, and what the layout read says
  /// about the sheet.
  /// </summary>
  private static IReadOnlyList<string> Changes(
    DrawingFileState fileBefore,
    DrawingFileState fileAfter,
    DrawingLayoutSnapshot before,
    DrawingLayoutSnapshot after)
  {
    // A record comparison of DrawingFileState decides this. Any difference in the captured state
    // counts as a rewrite, even if the content turns out identical.
    IEnumerable<string> onFile = fileBefore == fileAfter
      ? Enumerable.Empty<string>()
      : ["the file on disk was rewritten"];

    return [.. onFile.Concat(DrawingReviewMutationGuard.Changes(before, after))];
  }

  private static void RefuseWhatChanged(string drawingPath, IReadOnlyList<string> changes)
  {
    if (changes.Count == 0)
    {
      return;
    }

    Logger.Warn(
      $"[DrawReview] '{Path.GetFileName(drawingPath)}' changed during the read-only review, so no verdict " +
      $"was given: {string.Join("; ", changes)}");

    throw new DrawingReviewRefused(DrawingReviewAnswer.DrawingChanged(Path.GetFileName(drawingPath)));
  }

  private static void Report(ReleaseReviewResult review, long elapsedMs)
  {
    var outcome = review.Answer.Outcome;

    Logger.Info(
      $"[DrawReview] {outcome.Verdict} ({outcome.Revisions.Count} change(s)) | {review.Precedent.Relation} | " +
      $"gaps {string.Join(",", outcome.Gaps)}");

    DrawingTelemetry.Emit("review_done", new
    {
      verdict = outcome.Verdict,
      gaps = outcome.Gaps,
      precedent = review.Precedent.Relation.ToString(),
      revisions = outcome.Revisions.Count,
      elapsedMs
    });
  }

  private static void Report(DrawingReviewResult result, long elapsedMs)
  {
    Logger.Info(
      $"[DrawReview] {result.Sheet.Verdict} ({result.Sheet.Revisions.Count} revision(s)) | " +
      $"{Related(result.Precedent)}{result.Assessment.PlanReport.Summarize()} | {result.Assessment.LayoutReport.Summarize()}");

    DrawingTelemetry.Emit("review_done", new
    {
      verdict = result.Sheet.Verdict,
      precedent = result.Precedent.Relation.ToString(),
      // What the sheet as drawn is set against.
      reference = result.Sheet.AsItsReferenceDrawsIt.Select(r => new
      {
        r.Category,
        r.Action,
        r.Where,
        markers = r.Markers.Count
      }),
      revisions = result.Sheet.Revisions.Select(r => new
      {
        r.Category,
        r.Severity,
        r.Action,
        r.Where,
        markers = r.Markers.Count
      }),
      result.Assessment.PlanReport,
      result.Assessment.LayoutReport,
      result.Assessment.QualityReport,
      // What the look was given and what it could not see.
      visual = new
      {
        sent = result.Visual.ImageSent,
        reference = result.Visual.ReferenceSent,
        skipped = result.Visual.SkipReason,
        seen = result.Visual.Review.Seen.Count,
        unseen = result.Visual.Review.NotSeen.Count,
        added = result.Visual.Review.Added.Count
      },
      elapsedMs
    });
  }

  /// <summary>The one short note the verdict line carries when the sheet is held to a reference.</summary>
  private static string Related(ReferencePrecedent precedent)
  {
    // A relation of None gives an empty string, so the verdict line then carries no reference note
    // and no separator.
    return precedent.Relation != ReferenceRelation.None
      ? $"{precedent.Relation} '{precedent.Reference}', {precedent.Reference}'s own conventions are not revisions | "
      : "";
  }

  /// <summary>
  /// One read over the drawing — what is on its sheet and, where a part is referenced, what the
  /// part and the replica cabinet say.
  /// </summary>
  private SharedRead Read(
    DrawingReviewRequest request,
    DrawingLayoutSnapshot snapshot)
  {
    var drawingPath = request.DrawingPath;

    // A drawing that is not open in SolidWorks is an error here, not a skip. Only the open
    // document's structure is judged.
    var structure = RunOnUi(() => new DrawingStructureReader().ReadIfOpen(_swApp, drawingPath))
                    ?? throw new InvalidOperationException(DrawingTargetReplies.NotOpen(drawingPath));

    var modelPath = RunOnUi(() => ResolveReferencedModelPathOnUiThread(drawingPath));

    // A model path that names a file which is missing is treated as no model. It is passed on as
    // MissingModel, by file name only, so the reply can mention it.
    var modelKnown = !string.IsNullOrWhiteSpace(modelPath) && File.Exists(modelPath);

    var model = ResolveModelContext(drawingPath, modelKnown ? modelPath : null);

    var (precedent, drawn) = PrecedentOf(
      request,
      modelPath,
      GeneratedDrawingMarker.IsReplicated(structure.TitleBlock),
      snapshot);

    return new SharedRead(structure, modelPath, modelKnown ? null : NameOf(modelPath), model, precedent, drawn);
  }

  /// <summary>
  /// The measured review of the sheet, the look at it, and the verdict in the standard's language.
  /// </summary>
  private async Task<DrawingReviewResult> InspectAsync(
    DrawingReviewRequest request,
    CancellationToken cancellationToken,
    Action<LocalizedText>? onStep)
  {
    var drawingPath = request.DrawingPath;

    onStep?.Invoke(DrawingSteps.ReadingReviewSheet);

    var snapshot = await _drawingSubsystem.ReadLayoutAsync(drawingPath, request.Plan, request.CreatedViews, cancellationToken).ConfigureAwait(false);

    // The model path and the matched replica are dropped here. Only ReleaseReviewAsync uses them,
    // for choosing the reference.
    var (structure, _, missingModel, model, precedent, _) = Read(request, snapshot);

    var readBack = await DrawingReleaseGates.ReadBackAsync(_drawingSubsystem, drawingPath, cancellationToken).ConfigureAwait(false);

    var document = readBack.Document;

    var assessment = DrawingReleaseAssessment.Evaluate(snapshot, request.Plan, model, precedent.JudgedBy(request.Standard), document);

    var facts = DrawingReviewFacts.Build(drawingPath, snapshot, structure, model);

    var assessed = DrawingOutcomeBuilder.FromAssessment(assessment, snapshot, null, null);

    // The read-back gates are applied before the reference is followed. That way clauses that
    // could not be read back are already settled when the reference decides what is a convention.
    var gated = readBack.Gated(assessed, model);

    var drawn = ViewsOnPaper.Of(document, snapshot);

    // This measured outcome is kept as Measured on the result. It is what the look is briefed
    // from, before any visual findings are added.
    var asItsReferenceDrawsIt = DrawingOutcomeBuilder.FollowingTheReference(gated, precedent, drawn);

    // The look is told whether the part loaded, using missingModel is null. A path that was never
    // found at all also counts as loaded here.
    var visual = await LookAsync(asItsReferenceDrawsIt, document, facts, request, precedent, missingModel is null, onStep, cancellationToken).ConfigureAwait(false);

    // The reference is followed a second time, after the visual findings are merged in. Findings
    // the look added are then also excused where the reference draws the sheet that way.
    var reviewed = DrawingOutcomeBuilder.AsReviewed(
      DrawingOutcomeBuilder.FollowingTheReference(
        DrawingOutcomeBuilder.WithVisualReview(asItsReferenceDrawsIt, visual.Review), precedent, drawn));

    return new DrawingReviewResult(reviewed, DrawingRevisionSheets.Of(reviewed), snapshot, assessment, structure, model, facts, visual, precedent, missingModel)
    {
      Measured = asItsReferenceDrawsIt,
      Document = document
    };
  }

  /// <summary>
  /// The name a reply can give for the model the reference comes from, or null when there is no
  /// model path to name.
  /// </summary>
  private static string? NameOf(string? modelPath) =>
    string.IsNullOrWhiteSpace(modelPath) ? null : Path.GetFileName(modelPath);

  /// <summary>
  /// Resolves the referenced part's context, or null when it cannot be read (no extractor
  /// wired, no part reachable) — the review proceeds without model context, and assembly-only
  /// checks are skipped.
  /// </summary>
  private ModelContextSummary? ResolveModelContext(string drawingPath, string? modelPath)
  {
    // With no extractor wired, the review runs with no model context and logs nothing.
    if (_extractor is null)
    {
      return null;
    }

    if (modelPath is null)
    {
      Logger.Warn(
        $"[DrawReview] '{Path.GetFileName(drawingPath)}' names no reachable model — the review runs without model context (assembly-only checks are skipped).");

      return null;
    }

    // Any failure while reading the model is logged and swallowed. This includes a
    // DrawingTurnStop, unlike the sheet reads elsewhere in this class.
    try
    {
      var read = RunOnUi(() => new ModelContextProjector(_extractor).ReadModel(_solidWorksThread, _swApp, modelPath));

      if (read.Summary is not null)
      {
        return read.Summary;
      }

      Logger.Warn("[DrawReview] model context unavailable — " + read.Failure);

      return null;
    }
    catch (Exception ex)
    {
      Logger.Warn("[DrawReview] model context read threw " + ex.GetType().Name + ": " + ex.Message);

      return null;
    }
  }

  /// <summary>
  /// Reads which model the open drawing draws. Returns null on any failure — resolution is
  /// best-effort.
  /// </summary>
  private string? ResolveReferencedModelPathOnUiThread(string drawingPath)
  {
    try
    {
      if (OpenDocument.At(_swApp, drawingPath) is not IDrawingDoc { } drawing)
      {
        return null;
      }

      return DrawingViewWalk.ReferencedModelPath(drawing);
    }
    catch (Exception ex)
    {
      Logger.Warn($"[DrawReview] the model behind '{Path.GetFileName(drawingPath)}' could not be resolved: {ex.GetType().Name}: {ex.Message}");
    }

    return null;
  }

  /// <summary>
  /// The reference the drawing is read against, and the stored replica that matches it when the
  /// drawing follows one.
  /// </summary>
  private (ReferencePrecedent Precedent, StoredReplica? Drawn) PrecedentOf(
    DrawingReviewRequest request,
    string? modelPath,
    bool stampedAsAReplica,
    DrawingLayoutSnapshot snapshot)
  {
    var sources = new List<ReferenceSource>();

    // The chat's own replica store is added before the shared cabinet. FirstOrDefault below
    // therefore prefers the chat's stored replica when both match the same reference.
    if (request.Chat is { } chat)
    {
      sources.Add(Source(new ReplicaStore(chat.ReplicaRoot), chat.Standard, modelPath));
    }

    if (request.Standard is { } standard)
    {
      sources.Add(Source(_replicas, standard, modelPath));
    }

    var precedent = ReferencePrecedent.For(sources, request.DrawingPath, stampedAsAReplica, request.Plan, snapshot);

    // A stored replica is looked up only for Replicated or Related drawings. The reference file is
    // matched case-insensitively, as Windows paths are.
    var drawn = precedent.Relation is ReferenceRelation.Replicated or ReferenceRelation.Related
      ? sources
        .Select(source => source.StoredForItsModel)
        .OfType<StoredReplica>()
        .FirstOrDefault(stored => string.Equals(stored.Reference.File, precedent.Reference, StringComparison.OrdinalIgnoreCase))
      : null;

    return (precedent, drawn);
  }

  /// <summary>
  /// With no model path there is nothing to look up. The source then carries the standard alone,
  /// with no stored replica.
  /// </summary>
  private static ReferenceSource Source(ReplicaStore store, CompanyDrawingStandard standard, string? modelPath) =>
    new(standard, string.IsNullOrWhiteSpace(modelPath)
      ? null
      : store.Find(standard.StandardId, standard.ReferenceFingerprints.Keys, modelPath).Found);

  /// <summary>The look at the sheet: what it shows, set against what it must, the measured checks
  /// standing beside it as written.</summary>
  private async Task<DrawingVisualReviewResult> LookAsync(
    DrawingOutcome gated,
    DrawingDocumentModel? document,
    DrawingReviewFacts facts,
    DrawingReviewRequest request,
    ReferencePrecedent precedent,
    bool partLoaded,
    Action<LocalizedText>? onStep,
    CancellationToken cancellationToken)
  {
    // The order of the checks decides the skip reason that gets reported. A reference drawing is
    // skipped before a carried look is reused, and that before the reviewer and the document are
    // checked.
    if (precedent.Relation == ReferenceRelation.IsAReference)
    {
      // A reference of the standard is the standard itself: nothing on it is a revision.
      return DrawingVisualReviewResult.Skipped("the drawing is one of the standard's references, so nothing on it is a revision");
    }

    // A look already taken stands; the sheet is re-checked by measurement only.
    if (request.Carried is { } carried)
    {
      // A carried look is reused even when no reviewer is wired. The sheet is then neither
      // rendered nor sent again.
      return new DrawingVisualReviewResult(carried, false,
        "re-checked by measurement; the sheet image was judged earlier");
    }

    if (_reviewer is null)
    {
      return DrawingVisualReviewResult.Skipped("no review model");
    }

    if (document is null)
    {
      return DrawingVisualReviewResult.Skipped("the sheet was not read back");
    }

    var brief = DrawingVisualReviewBrief.For(DrawingRevisionSheets.Of(gated), document, request.Focus, partLoaded);

    if (brief is null)
    {
      return DrawingVisualReviewResult.Skipped("the sheet size was not read");
    }

    byte[]? png;

    try
    {
      png = await _drawingSubsystem.RenderSheetPngAsync(request.DrawingPath, SheetImageDpi, cancellationToken).ConfigureAwait(false);
    }
    catch (Exception ex) when (!DrawingTurnStop.Describes(ex))
    {
      Logger.Warn("[DrawReview] sheet render failed: " + ex.GetType().Name + ": " + ex.Message);
      png = null;
    }

    // A null image or an empty array both mean the look is skipped. They come from a render that
    // failed or one that returned nothing.
    if (png is not { Length: > 0 })
    {
      return DrawingVisualReviewResult.Skipped("no sheet image");
    }

    onStep?.Invoke(DrawingSteps.ReviewingSheetImage);

    return await _reviewer.ReviewAsync(new DrawingVisualReviewRequest(
      brief, png, facts.ToJson(), request.UserRequest)
    {
      ReferenceSheetPng = request.ReferenceSheetPng
    }, cancellationToken).ConfigureAwait(false);
  }

  /// <summary>
  /// Every SolidWorks call in this class goes through here, onto the SolidWorks thread.
  /// </summary>
  private T RunOnUi<T>(Func<T> func) => DrawingHostCall.Run(_solidWorksThread, func);

  /// <summary>
  /// Everything that reads from the open drawing and decides how it is read back: the structure,
  /// the part and its replica standing. One read, shared by ReviewAsync and ReleaseAsync.
  /// </summary>
  private sealed record SharedRead(
    DrawingStructure Structure,
    string? ModelPath,
    string? MissingModel,
    ModelContextSummary? Model,
    ReferencePrecedent Precedent,
    StoredReplica? Drawn);
}
