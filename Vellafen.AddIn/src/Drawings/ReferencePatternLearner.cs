using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.Bedrock;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Utils;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Contracts.Program;
using Vellafen.Drawings.Contracts.Standard;
using Vellafen.Drawings.Drafting;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Learning;
using Vellafen.Drawings.Qa.Review;
using Vellafen.Drawings.Reference;
using Vellafen.Drawings.Reference.Ddm;
using Vellafen.Drawings.Replica;
using Vellafen.Shared;
using SolidWorks.Interop.sldworks;
using Contracts = Vellafen.Drawings.Contracts;
using SolidWorksModels = Vellafen.FeatureEngine.Context;
using Ddm = Vellafen.Drawings.Reference.Ddm;
using ReplicaStore = Vellafen.Drawings.Replica.ReplicaStore;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// Pairs a company package's drawing references to their models and learns a <see cref="Contracts.CompanyDrawingStandard"/> from them.
/// A PDF reference goes up as the document it is; a SOLIDWORKS drawing is read by the SOLIDWORKS API (views, notes, sheets)
/// and its sheet images are sent with that structure. Either is read alongside the source model it draws.
/// A reference that cannot be read is written as a failed pattern with the reason in it.
/// A drawing whose package names no model of its own is paired with the uploaded models nothing else claims.
/// </summary>
public sealed class ReferencePatternLearner
{
    private const string ReferenceRecordsFolder = "reference-records";

    private const string VerdictMissing = "missing";

    private readonly ISldWorks _swApp;
    private readonly ISolidWorksThreadDispatcher _solidWorksThread;
    private readonly ModelContextProjector _projector;
    private readonly ReplicaTargetProbe _targets;
    private readonly IModelTurnClient _bedrock;
    private readonly string _modelId;
    private readonly ReferenceRecordUse _records;

    /// <summary>The budget every SOLIDWORKS call of a learn's reads is counted against.</summary>
    private readonly SolidWorksCallBudget _readBudget;

    // Reads views, sheets and annotations off an opened drawing.
    private readonly DrawingStructureReader _reader = new DrawingStructureReader();

    // Renders each open drawing sheet for the model agent.
    private readonly ScreenshotService _screenshots = new ScreenshotService((Microsoft.Extensions.Logging.ILogger?)null);

    public ReferencePatternLearner(
        ISldWorks swApp,
        ISynchronizeInvoke uiInvoke,
        FeatureTreeExtractor extractor,
        IModelTurnClient bedrock,
        string modelId,
        ReferenceRecordUse records)
        : this(swApp, SolidWorksThreadDispatcher.For(uiInvoke), extractor, bedrock, modelId, records)
    {
    }

    /// <summary>Seam for tests: every call this learn makes on the SOLIDWORKS thread is marshalled through the dispatcher above.</summary>
    internal ReferencePatternLearner(
        ISldWorks swApp,
        ISolidWorksThreadDispatcher solidWorksThread,
        FeatureTreeExtractor extractor,
        IModelTurnClient bedrock,
        string modelId,
        ReferenceRecordUse records)
        : this(swApp, solidWorksThread, extractor, bedrock, modelId, records, DrawingHostCall.ReferenceRead)
    {
    }

    /// <summary>Seam for tests: one shared read budget, held across learns.</summary>
    internal ReferencePatternLearner(
        ISldWorks swApp,
        ISolidWorksThreadDispatcher solidWorksThread,
        FeatureTreeExtractor extractor,
        IModelTurnClient bedrock,
        string modelId,
        ReferenceRecordUse records,
        SolidWorksCallBudget readBudget)
    {
        _readBudget = readBudget ?? throw new ArgumentNullException(nameof(readBudget));
        _swApp = swApp ?? throw new ArgumentNullException(nameof(swApp));
        _solidWorksThread = solidWorksThread ?? throw new ArgumentNullException(nameof(solidWorksThread));
        _projector = new ModelContextProjector(extractor ?? throw new ArgumentNullException(nameof(extractor)));
        _targets = new ReplicaTargetProbe(_swApp, _solidWorksThread);
        _bedrock = bedrock ?? throw new ArgumentNullException(nameof(bedrock));
        _modelId = modelId;
        _records = records;
    }

    /// <summary>
    /// Every pair that has a drawing, with a fingerprint <see cref="DrawingFingerprint.FromFile"/> derives from the drawing's bytes;
    /// every stage downstream keys on it.
    /// </summary>
    internal static IReadOnlyList<PairToLearn> Fingerprinted(IEnumerable<ReferencePair> pairs) =>
        pairs.SelectMany<ReferencePair, PairToLearn>(pair => pair.DrawingPath is not { } drawingPath
            ? []
            : [new PairToLearn(pair, drawingPath, DrawingFingerprint.FromFile(drawingPath))]).ToList();

    /// <summary>Reads every paired reference — in parallel, since each read waits on the model or on SOLIDWORKS rather than using the CPU.</summary>
    internal async Task<LearnedReferences> LearnAsync(
        IReadOnlyList<PairToLearn> pairs,
        List<string> unclaimedModels,
        string language,
        LearnProgress progress,
        CancellationToken ct)
    {
        var learned = new LearnedReferences();
        try
        {
            // The learned object is created here rather than inside LearnIntoAsync so the catch
            // below can reach the records already added to it and delete their work directories
            // before rethrowing.
            return await LearnIntoAsync(learned, pairs, unclaimedModels, language, progress, ct).ConfigureAwait(false);
        }
        catch
        {
            // A learn that threw hands back nothing, so the record work directories it made are removed here.
            learned.DeleteRecordWorkDirectories();
            // A bare throw keeps the original stack; the caller sees the same exception after the
            // cleanup.
            throw;
        }
    }

    /// <summary>Starts every reference's learn, waits for all of them and gathers what they produced.</summary>
    private async Task<LearnedReferences> LearnIntoAsync(
        LearnedReferences learned,
        IReadOnlyList<PairToLearn> pairs,
        List<string> unclaimedModels,
        string language,
        LearnProgress progress,
        CancellationToken ct)
    {
        var agent = new ReferenceExtractionAgent(_bedrock, _modelId, language);

        var learning = new List<(PairToLearn Reference, Task<IReadOnlyList<ExtractedDrawingPattern>> Patterns)>();
        foreach (var pair in pairs)
        {
            // Cancellation is checked only while the reads are being started; once they are all
            // started, stopping is left to the token each of them carries.
            ct.ThrowIfCancellationRequested();
            // Every reference's task is started before any is awaited, so they run concurrently;
            // the shared unclaimedModels list and the learned object are written by these tasks.
            learning.Add((pair, LearnReferenceAsync(agent, pair.Pair, pair.Fingerprint, unclaimedModels, learned, progress, ct)));
        }

        // The health check runs after the tasks have started, so a recheck on the SolidWorks
        // thread queues behind or alongside the reads already dispatched.
        if (SolidWorksComHealth.IsSuspect)
        {
            SolidWorksComHealth.Recheck(_solidWorksThread);
        }

        // Read together. Learning waits on the model and on SOLIDWORKS rather than using the CPU.
        var patterns = await Task.WhenAll(learning.Select(reference => reference.Patterns)).ConfigureAwait(false);
        // Zip pairs each result with its reference by position, which holds because Task.WhenAll
        // returns results in the order its tasks were given.
        foreach (var (reference, itsPatterns) in learning.Select(reference => reference.Reference).Zip(patterns))
        {
            // Patterns are taken in the order the references were listed, not in the order they
            // finished, so the learned output is stable across runs.
            learned.Take(reference, itsPatterns);
        }

        // Only the patterns that carry a code are recorded as refusals; OfType drops the null
        // codes of learned patterns.
        ReferenceRefusalLog.Record(RefusalStage.Learn, learned.Patterns.Select(PatternAccumulator.CodeOf).OfType<string>());
        return learned;
    }

    /// <summary>Why THIS reference was not learned when SOLIDWORKS stopped answering, so the company can act on it.</summary>
    private static string ReasonOf(SolidWorksUnansweredException stopped) => stopped.Started
        ? stopped.Hold == SolidWorksHold.StillWorking
            ? "SolidWorks was still reading this drawing when VELLAFEN stopped waiting for it, so it was not learned."
            : "SolidWorks stopped answering while this drawing was read, so it was not learned."
        : "It was not read, because SolidWorks had not finished reading an earlier drawing.";

    /// <summary>
    /// One reference, end to end, with its own failure contained — so a refused read costs that reference and nothing after it.
    /// </summary>
    private async Task<IReadOnlyList<ExtractedDrawingPattern>> LearnReferenceAsync(
        ReferenceExtractionAgent agent,
        ReferencePair pair,
        string fingerprint,
        List<string> unclaimedModels,
        LearnedReferences learned,
        LearnProgress progress,
        CancellationToken ct)
    {
        try
        {
            // A PDF is never opened in SolidWorks; it goes up as a document, so the native read
            // path and its namesake and record steps are skipped.
            if (pair.Learning == DrawingReferenceLearning.PdfDocumentOnly)
            {
                var pdf = await LearnPdfAsync(agent, pair, fingerprint, learned, progress, ct).ConfigureAwait(false);
                return [pdf];
            }

            return await LearnNativeAsync(agent, pair, fingerprint, unclaimedModels, learned, progress, ct)
                .ConfigureAwait(false);
        }
        catch (SolidWorksUnansweredException stopped)
        {
            Logger.Warn($"[RefLearn] '{pair.Name}' not learned: {stopped.Message}");
            // The pattern still carries the fingerprint, so later stages keyed on it can find this
            // reference's failure.
            return [Failed(pair.Name, fingerprint, ReasonOf(stopped))];
        }
        catch (SolidWorksModels.SolidWorksOutOfGraphicsObjectsException overloaded)
        {
            // The session stays answerable, so the learn continues with the next reference.
            Logger.Warn($"[RefLearn] '{pair.Name}' not learned: {overloaded.Message}");
            return [Failed(pair.Name, fingerprint,
                "SolidWorks was running out of the Windows graphics objects it may hold, so this drawing was not read and SolidWorks " +
                "was not asked to draw more. Save your work, restart SolidWorks and add it again.")];
        }
    }

    /// <summary>One reference document (PDF) up as itself, with its source model alongside in the same request.</summary>
    private async Task<ExtractedDrawingPattern> LearnPdfAsync(
        ReferenceExtractionAgent agent,
        ReferencePair pair,
        string fingerprint,
        LearnedReferences learned,
        LearnProgress progress,
        CancellationToken ct)
    {
        progress.Report(new LearnStep.Learning(pair.Name, pair.DrawingFile));
        // The upload is noted before extraction, so a reference the model refuses is still listed
        // until Take withdraws it.
        learned.Uploads.Add((fingerprint, pair));

        var hearing = new ReferenceHearing(ReferenceBand.Document, pair.Keep);

        // The paired model is typed here, so a model read that fails costs only the type.
        var modelPath = pair.ModelPath;
        // Typing happens before the extraction call, so the detector's type is ready for
        // reconciliation however the model answers.
        var detected = modelPath is null
            ? null
            : RunOnUi(() => PairedModelTyping.TypeIfReadable(_solidWorksThread, _swApp, modelPath));

        var pattern = await ExtractFromPdfAsync(agent, pair, hearing, ct).ConfigureAwait(false);

        // A refusal returns early, so a refused pattern is never typed, fingerprinted from the
        // pattern or stamped.
        var refused = Heard(pair, pattern, hearing);
        if (refused is not null)
        {
            return Failed(pair.Name, fingerprint, refused);
        }

        TypeIt(pair, pattern, detected);

        pattern.Fingerprint = fingerprint;
        // A reference named like a temporary file is replaced with the pair's name, so reports
        // show the company's name rather than the working file.
        if (string.IsNullOrWhiteSpace(pattern.Reference) || LooksLikeTempReference(pattern.Reference))
        {
            pattern.Reference = pair.Name;
        }

        // A PDF pattern carries no record hash, since no record is captured for a PDF.
        Stamp(pattern, input: "document", recordSha256: null);
        return pattern;
    }

    /// <summary>
    /// A SOLIDWORKS drawing read as both its structure (views, sheets, notes, dimensioning) and its rendered sheet images, then extracted with
    /// both — the structure is the observed evidence, the images corroborate layout and graphic symbols.
    /// </summary>
    private async Task<IReadOnlyList<ExtractedDrawingPattern>> LearnNativeAsync(
        ReferenceExtractionAgent agent,
        ReferencePair pair,
        string fingerprint,
        List<string> unclaimedModels,
        LearnedReferences learned,
        LearnProgress progress,
        CancellationToken ct)
    {
        progress.Report(new LearnStep.Reading(pair.Name, pair.DrawingFile));

        // The whole SolidWorks read happens here, synchronously, before any model call; the
        // measure is not used further in this method.
        var (outcome, measure) = ReadNative(pair, fingerprint, unclaimedModels);
        var stopped = outcome.Refusal;
        // A refused read never reaches the model, which the log line marks as modelCall=skipped.
        if (stopped is not null)
        {
            // Logged with the gate's code, so the log names the reason the read was refused.
            Logger.Warn($"[RefLearn] '{pair.Name}' gate={stopped.Code ?? "learn_failed"} " +
                $"modelCall=skipped: {stopped.Reason}");
            return [Failed(pair.Name, fingerprint, stopped)];
        }

        var (structure, images, model, record, _, detected) = outcome;
        Logger.Info($"[RefLearn] read '{Path.GetFileName(pair.DrawingPath)}' " +
            $"sheetPngs={images.Count}({images.Sum(image => image.Png.Length)}B) " +
            $"model={(pair.ModelPath is { } ? model is { } ? "ok" : "FAILED" : "none")} " +
            $"record={(record is { } ? $"ok renders={record.Record.Renders.Count} formats={record.Record.SheetFormats.Count}" : "none")}");
        // A record is kept even if the model later refuses the reference; Take then withdraws it
        // and deletes its work directory.
        if (record is not null)
        {
            learned.Records.Add(record);
        }

        progress.Report(new LearnStep.Learning(pair.Name, pair.DrawingFile));

        learned.Uploads.Add((fingerprint, pair));
        var learning = new ReferenceLearning(agent, pair, fingerprint, model, detected, record);

        // A drawing with no sheet told apart is learned as the one document it is.
        if (outcome.Sheets.Count == 0)
        {
            var whole = await LearnSheetAsync(learning, structure, images, role: null, ct).ConfigureAwait(false);
            return [whole];
        }

        // Each learned sheet is asked about on a request of its own, concurrently, since they share no state.
        Logger.Info($"[RefLearn] '{pair.Name}' is learned from {string.Join(" and ", outcome.Sheets.Select(Said))}");
        // Each sheet is given only the images whose sheet name it matches, so a sheet's request
        // never carries another sheet's pictures.
        return await Task.WhenAll(outcome.Sheets.Select(sheet =>
            LearnSheetAsync(
                learning,
                sheet.Structure,
                images.Where(image => sheet.Role.Sheet.Names(image.Sheet)).ToList(),
                sheet.Role,
                ct))).ConfigureAwait(false);
    }

    /// <summary>The part's type and the sheet it is seen on, for the learning log's own sake.</summary>
    private static string Said(LearnedSheetRead sheet) =>
        new LearnedSheetType(sheet.Role.PartTypeFor("assembly"), sheet.Role.Sheet).Said + $" ('{sheet.Role.Sheet.Name}')";

    /// <summary>One read of one sheet (or the whole drawing), asked on the same model.</summary>
    private async Task<ExtractedDrawingPattern> LearnSheetAsync(
        ReferenceLearning learning,
        DrawingStructure structure,
        IReadOnlyList<SheetImage> images,
        LearnedSheetRole? role,
        CancellationToken ct)
    {
        var pair = learning.Pair;

        // The band a sheet's own complexity assigns it, against the count of sheet images.
        var hearing = new ReferenceHearing(ReferenceGate.BandOf(structure, images.Count), pair.Keep);

        var pattern = await learning.Agent.ExtractAsync(
            structure,
            learning.Model,
            ReferenceVisionTiles.Of(structure, images),
            hearing,
            ct).ConfigureAwait(false);
        // A refused sheet costs only that sheet; sibling sheets of the same drawing still return
        // their own patterns.
        var refused = Heard(pair, pattern, hearing);
        if (refused is not null)
        {
            return Failed(pair.Name, learning.Fingerprint, refused);
        }

        pattern.Fingerprint = learning.Fingerprint;
        // The same temporary-name replacement as the PDF path, applied before typing so the log
        // names the reference properly.
        if (string.IsNullOrWhiteSpace(pattern.Reference) || LooksLikeTempReference(pattern.Reference))
        {
            pattern.Reference = pair.Name;
        }

        TypeIt(pair, pattern, learning.Detected);

        // The sheet this reading is about, and the facts read from that sheet's record.
        pattern.LearnedFrom(role);
        // The record hash ties this pattern to the exact record it was read alongside; null when
        // no record was captured.
        Stamp(pattern, input: "live_read", recordSha256: learning.Record?.Record.DocumentSha256);
        PatternReadings.Write(
            pattern,
            new ReadingInputs(
                structure,
                FormatRulingOf(learning.Record, role?.Sheet.Name ?? structure.Sheets.FirstOrDefault()?.Name),
                FilledTitleBlockFieldsOf(learning.Record, role)));
        return pattern;
    }

    /// <summary>Records what the extraction says produced a pattern — the action version gates the attach-time reuse check.</summary>
    private void Stamp(ExtractedDrawingPattern pattern, string input, string? recordSha256)
    {
        // Failed patterns carry no stamp, so a stamp always means the pattern came from a real
        // extraction.
        if (PatternAccumulator.IsFailed(pattern))
        {
            return;
        }

        pattern.Extraction = new ExtractionStamp
        {
            Version = ReferenceExtraction.Version,
            Model = _modelId,
            Input = input,
            RecordSha256 = recordSha256,
        };
    }

    /// <summary>
    /// Reconciles the detector's type of the paired model with the type the model agent said, records the result on the pattern
    /// and logs it.
    /// </summary>
    private static void TypeIt(ReferencePair pair, ExtractedDrawingPattern pattern, PartTypeDecision? detected)
    {
        // Failed patterns are never typed; the check mirrors the one in Stamp.
        if (PatternAccumulator.IsFailed(pattern))
        {
            return;
        }

        var checkedType = ReferenceTypeReconciler.Reconcile(detected, pattern.PartTypeVerdict);
        pattern.Typed(checkedType.Check);
        Logger.Info($"[RefLearn] '{pair.Name}' type={checkedType.Check.State} " +
            $"stored={checkedType.Check.StoredType ?? "none"} choices=[{string.Join(",", checkedType.Check.Choices)}] " +
            $"detector={detected?.Type ?? "none"}/{detected?.Basis ?? "none"} " +
            $"said={pattern.PartTypeVerdict?.Type ?? VerdictMissing}");
        // Where the detector and the model disagree, the reconciler's audit is logged as a warning
        // and the detector's type is kept.
        if (checkedType.Audit is { } audit)
        {
            Logger.Warn($"[RefLearn] part-type audit '{pair.Name}': " +
                $"{audit.Describe()}; the detector's type stands");
        }
    }

    /// <summary>The format ruling of the named sheet of a record, or <c>null</c> when the record holds no such sheet.</summary>
    internal static FormatRuling? FormatRulingOf(ReferenceRecordBundle? record, string? sheetName)
    {
        // The sheet is matched by its id against the sheet name; a null name or record yields no
        // ruling rather than an error.
        var sheet = record?.Record.Document?.Sheets.FirstOrDefault(sheet => sheet.Id == sheetName);
        return sheet is null ? null : FormatRuling.Of(sheet);
    }

    /// <summary>
    /// The title block's filled field names of the sheet a reading is about, named from the record alone.
    /// <c>null</c> when no document was recorded.
    /// </summary>
    internal static List<string>? FilledTitleBlockFieldsOf(ReferenceRecordBundle? record, LearnedSheetRole? role) =>
        record?.Record.Document is { } document
            ? TitleBlockCells.Filled(document, role?.Sheet.Name).ToList()
            : null;

    private static Unlearned? Heard(
        ReferencePair pair,
        ExtractedDrawingPattern pattern,
        ReferenceHearing hearing)
    {
        // A failed extraction with no usability verdict is left as the failure it already is.
        if (PatternAccumulator.HoldsAnExtractionError(pattern) && pattern.Usability is null)
        {
            return null;
        }

        // The hearing can refuse even where the model did not, or accept where it did; an
        // overruled or missing verdict is logged as a warning.
        var decision = hearing.Decide(pattern.Usability);
        var line = $"[RefLearn] '{pair.Name}' gate=pass modelCall=made band={Token(hearing.Band)} " +
            $"verdict={pattern.Usability?.Verdict ?? VerdictMissing} applied={Applied(decision.Applied)} " +
            $"notLearned=[{string.Join(",", pattern.Usability?.NotLearned ?? new List<string>())}]";
        if (decision.Applied is VerdictApplied.Overruled or VerdictApplied.Absent)
        {
            Logger.Warn(line);
        }
        else
        {
            Logger.Info(line);
        }

        // Only a refusing decision becomes an Unlearned; otherwise the pattern is returned as
        // learned.
        return decision.Refuses ? Unlearned.Coded("reference_unusable", decision.Detail) : null;
    }

    private static string Applied(VerdictApplied applied) => applied switch
    {
        VerdictApplied.Overruled => "verdict_overruled",
        VerdictApplied.Absent => "verdict_missing",
        _ => Token(applied)
    };

    /// <summary>
    /// Enum names are lowercased for log tokens, so a value like Document logs as document.
    /// </summary>
    private static string Token<T>(T value) where T : Enum => value.ToString().ToLowerInvariant();

    private static ExtractedDrawingPattern Failed(string referenceName, string fingerprint, string reason) =>
        Failed(referenceName, fingerprint, Unlearned.Because(reason));

    private static ExtractedDrawingPattern Failed(string referenceName, string fingerprint, Unlearned unlearned)
    {
        // The refusal's code and detail, where it carries them, are stated beside the reason.
        var pattern = UnreadablePattern(referenceName, unlearned.Reason);
        // Code and detail go in as extra items after the error item, each with confidence 0, so
        // they read as statements about the reference, not learned terms.
        if (unlearned.Code is { } code)
        {
            pattern.Items.Add(Stated("extraction.code", code, referenceName));
        }

        if (unlearned.Detail is { } detail)
        {
            pattern.Items.Add(Stated("extraction.detail", detail, referenceName));
        }

        pattern.Fingerprint = fingerprint;
        return pattern;
    }

    /// <summary>Records a reference drawing for its replica only, without asking the model about it.</summary>
    internal ReferenceRecordBundle? CaptureRecordOnly(
        ReferencePair pair,
        string fingerprint,
        List<string> diagnostics,
        ReferenceRecordUse use)
    {
        // The null-forgiving path assumes the caller hands only pairs that have a drawing, as
        // Fingerprinted guarantees.
        return ReadThenMeasure(
            pair.DrawingPath!,
            held =>
            {
                if (held.Doc is not { } drawing)
                {
                    return NotRecorded(diagnostics, Unopened(held));
                }

                // The namesake check, BEFORE the drawing is read: another open file holding the model's name would stand in for it.
                if (pair.ModelPath is { } pairedModel && ModelHeldByANamesake(pairedModel) is { } namesake)
                {
                    return NotRecorded(diagnostics, namesake);
                }

                var captured = TryCaptureReferenceRecord(
                    drawing,
                    fingerprint,
                    pair,
                    diagnostics,
                    held.WeOpenedIt,
                    use,
                    detected: null);
                return WithWhatTheExtractionSees(captured, pair, use, diagnostics);
            },
            captured => captured).Outcome;
    }

    /// <summary>Names the diagnostic for a drawing that could not be opened, and records nothing.</summary>
    private static ReferenceRecordBundle? NotRecorded(List<string> diagnostics, Unlearned? unopened)
    {
        if (unopened is not null)
        {
            diagnostics.Add($"reference record skipped: {unopened.Reason}");
        }

        return null;
    }

    /// <summary>
    /// Adds the summary of the paired model to the record, unless the record is kept locally.
    /// </summary>
    private ReferenceRecordBundle? WithWhatTheExtractionSees(
        ReferenceRecordBundle? bundle,
        ReferencePair pair,
        ReferenceRecordUse use,
        List<string> diagnostics)
    {
        // A record kept locally never gets the model summary, so none is read for it.
        if (bundle is null || use == ReferenceRecordUse.KeptLocally)
        {
            return bundle;
        }

        if (SummaryOfThePairedModel(pair, diagnostics) is { } summary)
        {
            TheExtractionSaw(bundle, summary);
        }

        return bundle;
    }

    /// <summary>The summary of the model a reference is paired with — <c>null</c>, with the reason where one was recorded, where there is no pairing or it could not be read.</summary>
    private ModelContextSummary? SummaryOfThePairedModel(ReferencePair pair, List<string> diagnostics)
    {
        if (pair.ModelPath is not { } modelPath)
        {
            return null;
        }

        // The model read happens inside this call; a failure is reported in the diagnostics, never
        // thrown from here.
        var read = _projector.ReadModel(_solidWorksThread, _swApp, modelPath);
        if (read.Summary is null)
        {
            diagnostics.Add($"model context unavailable — {read.Failure}");
        }

        return read.Summary;
    }

    /// <summary>Names the diagnostic that fails the capture for another open file holding the model's name.</summary>
    private static ReferenceRecordBundle? NotRecorded(List<string> diagnostics, NamesakeRefusal namesake)
    {
        diagnostics.Add($"reference record skipped: {namesake.Clause}");
        return null;
    }

    /// <summary>Another open file holding the model's name, or <c>null</c> when none does.</summary>
    private NamesakeRefusal? ModelHeldByANamesake(string modelPath)
    {
        // The borrowed model is disposed as soon as the namesake is known, so the check leaves
        // nothing open.
        using var borrowed = BorrowedModel.OfItsContents(_solidWorksThread, _swApp, modelPath);
        return borrowed.HeldByNamesake;
    }

    /// <summary>Reads a native reference drawing and measures the model its record draws.</summary>
    internal (ReferenceRead Read, ModelMeasure? Measure) ReadNative(ReferencePair pair, string fingerprint, List<string> unclaimedModels)
        => ReadThenMeasure(
            pair.DrawingPath ?? throw new ArgumentException("a native reference is read from its drawing", nameof(pair)),
            held => ReadReference(held, pair, fingerprint, unclaimedModels),
            readBack => readBack.Record);

    /// <summary>
    /// Opens the reference for one read and measurement, on the SOLIDWORKS thread and within the read budget, and returns what was
    /// made of it together with the measure of the model its record draws.
    /// </summary>
    internal (T Outcome, ModelMeasure? Measure) ReadThenMeasure<T>(
        string drawingPath,
        Func<HeldReference, T> read,
        Func<T, ReferenceRecordBundle?> stored)
        => DrawingHostCall.RunAfterAnEarlierCall(
            _solidWorksThread,
            $"a step of reading the reference '{Path.GetFileName(drawingPath)}'",
            _readBudget,
            () => HoldReadAndMeasure(drawingPath, read, stored));

    private (T Outcome, ModelMeasure? Measure) HoldReadAndMeasure<T>(
        string drawingPath,
        Func<HeldReference, T> read,
        Func<T, ReferenceRecordBundle?> stored)
    {
        var label = Path.GetFileName(drawingPath);
        var held = Step($"opening the reference '{label}'", () => Hold(drawingPath));
        try
        {
            var outcome = Step($"reading the reference '{label}'", () => read(held));
            var captured = stored(outcome);
            // The drawn model is measured only once a record was captured; otherwise the measure
            // is null.
            return (outcome, captured is null ? null : RecordTheDrawnModel(captured));
        }
        finally
        {
            // The drawing is released even when the read or measure throws, so a failed reference
            // does not leave a document held open.
            Release(held);
        }
    }

    /// <summary>One step of a read: refused up front when the SOLIDWORKS thread has no headroom left for it, and reported as progress after.</summary>
    private T Step<T>(string before, Func<T> step)
    {
        // The headroom check comes before the step, so a step that would exceed it is refused
        // without being started.
        _solidWorksThread.Headroom.Require(before);
        var result = step();
        SolidWorksModels.SolidWorksThreadProgress.Report();
        return result;
    }

    private static void Release(HeldReference held) => held.Borrowed.Dispose();

    /// <summary>Opens the drawing for reading — or notes why it could not be opened.</summary>
    private HeldReference Hold(string modelPath)
    {
        var borrowed = BorrowedModel.OfDrawingContents(_solidWorksThread, _swApp, modelPath);
        if (borrowed.Failure is not null)
        {
            Logger.Warn($"[RefLearn] '{Path.GetFileName(modelPath)}' was not opened once for reading: {borrowed.Failure}");
        }

        return new HeldReference(borrowed);
    }

    private static Unlearned? Unopened(HeldReference held)
    {
        if (held.Borrowed.Failure is not { } reason)
        {
            return null;
        }

        // Only a namesake refusal carries a detail, the other file's open path; other coded
        // failures carry none.
        return held.Borrowed.FailureCode is { } code
            // A namesake refusal names the other open file.
            ? Unlearned.Coded(code, code == "namesake_open" ? held.Borrowed.HeldByNamesake?.OpenPath : null)
            : Unlearned.Because(reason);
    }

    private ReferenceRead ReadReference(
        HeldReference held,
        ReferencePair pair,
        string fingerprint,
        List<string> unclaimedModels)
    {
        if (Unopened(held) is { } unopened)
        {
            return ReferenceRead.Refused(pair.DrawingPath!, unopened);
        }

        var doc = held.Borrowed.Doc!;
        var opened = held.Borrowed.HoldsUnsavedWork;
        var structure = Step("reading the drawing's sheets and views", () => _reader.ReadOpenDocument(doc, null));
        // The gate runs on the raw structure before the stamp is stripped, so it sees the drawing
        // as opened.
        if (ReferenceGate.RefusalOf(ReferenceReadFacts.Of(structure, opened)) is { } refused)
        {
            return ReferenceRead.Refused(pair.DrawingPath!, Unlearned.Coded(refused));
        }

        // VELLAFEN's own stamp is not the drawing's, so it is taken off before anything is learned from it.
        structure = WithoutVellafensStamp(structure);
        if (pair.ModelPath is null && unclaimedModels.Count > 0)
        {
            // A drawing whose package named no model is paired with an unclaimed model the drawing itself points to.
            var match = ReferenceModelPairing.Resolve(structure, unclaimedModels);
            if (match.ModelPath is { } byConvention)
            {
                // The pair is mutated and the model removed from the shared list, so a model
                // claimed here is never offered to another drawing; the order in which concurrent
                // reads reach this point decides which drawing claims a contested model.
                pair.ModelPath = byConvention;
                unclaimedModels.Remove(byConvention);
                structure.Diagnostics.Add($"source model paired by reference, not by file name: {match.Reason}");
            }
            else
            {
                structure.Diagnostics.Add($"no source model was paired with this drawing: {match.Reason}");
            }
        }
        else if (pair.ModelPath is null)
        {
            structure.Diagnostics.Add("no source model was paired with this drawing: none was uploaded whose file name matches it");
        }

        // The namesake check in front of every model read this learn makes.
        if (pair.ModelPath is { } modelPathForChecks)
        {
            var namesake = Step("checking no other open file holds its model's name", () => ModelHeldByANamesake(modelPathForChecks));
            if (namesake is not null)
            {
                return ReferenceRead.Refused(pair.DrawingPath!, Unlearned.Coded("namesake_open", namesake.OpenPath));
            }
        }

        // Sheet images are taken before the record, while the drawing is as it opened.
        var images = Step("picturing the drawing's sheets", () => TryCaptureSheetImages(doc));
        var pairedModel = pair.ModelPath;
        var detected = pairedModel is null
            ? null
            : Step("typing the paired model", () => PairedModelTyping.TypeIfReadable(_solidWorksThread, _swApp, pairedModel));
        var record = Step(
            "recording the drawing for its replica",
            () => TryCaptureReferenceRecord(doc, fingerprint, pair, structure.Diagnostics, held.WeOpenedIt, _records, detected));
        var document = record?.Record.Document;
        var sheets = document is null ? null : ReferenceSheetRoles.Of(document, pair.ModelPath);
        // Where a record was made but none of its sheets is learnable, its work directory is
        // removed here, since a refused read keeps no record.
        if (record is not null && sheets is { Learned.Count: 0 })
        {
            // No sheet of the drawing is one to learn from, so the drawing is refused whole.
            DeleteWorkDirectory(Path.GetDirectoryName(record.RecordPath));
            return ReferenceRead.Refused(pair.DrawingPath!, Unlearned.Coded("assembly_sheets_unread", sheets.Assembly));
        }

        IReadOnlyList<LearnedSheetRead> learnedSheets;
        if (sheets is not null)
        {
            learnedSheets = Step("reading the sheets it is learned from", () => sheets.Learned
                .Select(read => new LearnedSheetRead(
                    new LearnedSheetRole(read.Sheet, read.Role == ReferenceSheetRole.Assembly),
                    ReadWithoutVellafensStamp(doc, read.Sheet.Name)))
                .ToList());
        }
        else
        {
            learnedSheets = Array.Empty<LearnedSheetRead>();
        }

        var summary = SummaryOfThePairedModel(pair, structure.Diagnostics);

        // The summary is added to the record only here, after the record exists; a summary with no
        // record is still handed to the model.
        if (record is not null && summary is not null)
        {
            TheExtractionSaw(record, summary);
        }

        return new ReferenceRead(
            structure,
            images,
            summary,
            record,
            Refusal: null,
            record?.Record.ModelPartType ?? detected)
        {
            Sheets = learnedSheets,
        };
    }

    /// <summary>One reading of the drawing's sheets as they stand, without VELLAFEN's stamp.</summary>
    private DrawingStructure ReadWithoutVellafensStamp(IModelDoc2 doc, string? onlySheet) =>
        WithoutVellafensStamp(_reader.ReadOpenDocument(doc, onlySheet));

    /// <summary>Removes the stamp GeneratedDrawingMarker wrote — VELLAFEN's own ink the company standard must not record as its own.</summary>
    private static DrawingStructure WithoutVellafensStamp(DrawingStructure read)
    {
        read.TitleBlock = GeneratedDrawingMarker.WithoutStamp(read.TitleBlock);
        return read;
    }

    /// <summary>The record's model block holds the model summary the same request is asked with.</summary>
    private static void TheExtractionSaw(ReferenceRecordBundle bundle, ModelContextSummary model)
    {
        // The model block is created only when missing, so an existing block keeps what it already
        // holds and only the summary is replaced.
        bundle.Record.Model ??= new ReferenceModelReading { File = model.File };
        bundle.Record.Model.Summary = model.AsTheExtractionSeesIt();
    }

    /// <summary>
    /// Measures the model the record's drawing draws, keeps the reading on the record beside its summary, and rewrites the record.
    /// </summary>
    private ModelMeasure? RecordTheDrawnModel(ReferenceRecordBundle bundle)
    {
        var record = bundle.Record;
        if (record.Document is { } drawn
            && ReplicaIdentity.DrawnModelPathOf(drawn) is { } modelPath)
        {
            var file = Path.GetFileName(modelPath);

            // The configurations drawn are passed so the probe reads the model as the drawing
            // shows it, not as last saved.
            var model = _targets.ReadForTheRecord(modelPath, Ddm.ReferenceModelReader.ConfigurationsDrawn(drawn, file), record.Diagnostics);
            if (model.Target.Measure is null)
            {
                Unmeasured(bundle, modelPath, model.Target);
            }

            // The summary is saved before the model block is replaced and restored after, since
            // the probe's reading carries none.
            var summary = record.Model?.Summary;
            record.Model = model.Reading ?? new ReferenceModelReading { File = file };
            record.Model.Summary = summary;
        }

        // The record is rewritten even when no drawn model was found, so the files match what the
        // bundle holds.
        ReferenceRecordCapture.Rewrite(bundle);
        return record.Model?.Measure;
    }

    /// <summary>A drawn model that could not be measured — logged with the reasons the probe recorded.</summary>
    private static void Unmeasured(ReferenceRecordBundle bundle, string modelPath, ReplicaTarget target) => Logger.Warn(
        $"[RefLearn] '{Path.GetFileName(modelPath)}', the model '{bundle.Record.DrawingFileName}' draws, " +
        $"could not be measured ({string.Join("; ", target.Diagnostics)}); no model is replicated from it until " +
        "the reference is attached again with that model where its views name it");

    /// <summary>One reference's replica, stored under its standard — or the reason none is, logged.</summary>
    internal static void StoreReplica(ReplicaStore store, CompanyDrawingStandard saved, ReferenceRecordBundle bundle)
    {
        // A replica is stored only when the standard holds its reference's fingerprint, since nothing else could find it again.
        if (!saved.ReferenceFingerprints.Keys.Any(held => DrawingFingerprintKey.Matches(held, bundle.Record.Fingerprint)))
        {
            Logger.Info($"[RefLearn] no replica of '{bundle.Record.DrawingFileName}': standard {saved.StandardId} " +
                "does not hold it, because nothing was learned from it");
            return;
        }

        StoreReplica(store, saved.StandardId, bundle);
    }

    /// <summary>Stores one replica under the given standard id; a store that fails is logged, not thrown.</summary>
    internal static void StoreReplica(ReplicaStore store, string standardId, ReferenceRecordBundle bundle)
    {
        try
        {
            // A null path means the record held no document, which is logged as no replica rather
            // than as a failure.
            var path = store.Save(standardId, bundle);
            Logger.Info(path is not null
                ? $"[RefLearn] replica of '{bundle.Record.DrawingFileName}' stored at {path} " +
                  $"formats={bundle.Record.SheetFormats.Count} measured={bundle.Record.Model?.Measure is not null} " +
                  $"diagnostics=[{string.Join("; ", bundle.Record.Diagnostics)}]"
                : $"[RefLearn] no replica of '{bundle.Record.DrawingFileName}': the record carries no document");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Logger.Warn($"[RefLearn] replica of '{bundle.Record.DrawingFileName}' not stored — {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>Uploads a PDF reference document for a document read, with the separate source-model context.</summary>
    private async Task<ExtractedDrawingPattern> ExtractFromPdfAsync(
        ReferenceExtractionAgent agent,
        ReferencePair pair,
        ReferenceHearing hearing,
        CancellationToken ct)
    {
        var pdfPath = pair.DrawingPath!;
        var pdfName = Path.GetFileName(pdfPath);

        // Refused before any of it is paid for, when the PDF is larger than the model can read.
        if (OversizePdf(pdfPath, pair.Name) is { } oversized)
        {
            return oversized;
        }

        var pdfInfo = new FileInfo(pdfPath);
        var structure = new DrawingStructure { File = pdfName, Path = pdfPath };
        structure.Diagnostics.Add("PDF reference: no SolidWorks API read is possible; conventions come from the document only.");

        ModelContextSummary? modelSummary = null;
        if (pair.ModelPath is { } modelPath)
        {
            // Projected on the SolidWorks thread.
            var modelRead = RunOnUi(() => _projector.ReadModel(_solidWorksThread, _swApp, modelPath));
            if (modelRead.Summary is null)
            {
                structure.Diagnostics.Add($"model context unavailable — {modelRead.Failure}");
            }

            modelSummary = modelRead.Summary;
        }

        Logger.Info($"[RefLearn] pdf extract '{pdfName}' bytes={pdfInfo.Length} " +
            $"model={(pair.ModelPath is { } ? modelSummary is { } ? "ok" : "FAILED" : "none")}");

        // The PDF goes up once, as its own document.
        var document = new ReferenceExtractionAgent.ReferenceDocument(pdfName, File.ReadAllBytes(pdfPath), "pdf");
        return await agent.ExtractAsync(structure, modelSummary, (ReferenceImages?)null, document, hearing, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The error pattern for a PDF oversized for the model, or <c>null</c> when it fits.
    /// </summary>
    internal static ExtractedDrawingPattern? OversizePdf(string pdfPath, string referenceName)
    {
        // Exactly 4,500,000 bytes still fits; one byte more is refused.
        const long ceilingBytes = 4_500_000L;
        var length = new FileInfo(pdfPath).Length;
        if (length <= ceilingBytes)
        {
            return null;
        }

        Logger.Warn($"[RefLearn] pdf reference '{Path.GetFileName(pdfPath)}' is {length}B " +
            $"(> {ceilingBytes}); cannot be read by the model.");

        var pattern = UnreadablePattern(
            referenceName,
            $"the PDF is {AttachmentMediaTypes.MegabytesOver(length, ceilingBytes)}, over the " +
            $"{AttachmentMediaTypes.Megabytes(ceilingBytes)} the model can read");

        pattern.Items.Add(Stated("extraction.code", "pdf_too_large", referenceName));
        return pattern;
    }

    /// <summary>
    /// An unreadable pattern always starts with an extraction.error item, which is what marks it as
    /// failed for the rest of the learn.
    /// </summary>
    private static ExtractedDrawingPattern UnreadablePattern(string referenceName, string reason) => new()
    {
        Reference = referenceName,
        PartType = "unknown",
        Items = new List<ExtractedItem> { Stated("extraction.error", reason, referenceName) },
    };

    /// <summary>A term stated about the reference rather than learned from it.</summary>
    private static ExtractedItem Stated(string key, string value, string referenceName) => new()
    {
        Key = key,
        Value = value,
        Confidence = 0,
        Evidence = referenceName,
        Variability = "Unknown",
    };

    /// <summary>
    /// Tries to record the open reference drawing — its document model and sheet formats — for its replica.
    /// <c>null</c>, with the reason in the diagnostics, where it could not be recorded.
    /// </summary>
    private Ddm.ReferenceRecordBundle? TryCaptureReferenceRecord(
        IModelDoc2 openDrawing,
        string fingerprint,
        ReferencePair pair,
        List<string> diagnostics,
        bool weOpenedIt,
        ReferenceRecordUse use,
        PartTypeDecision? detected)
    {
        try
        {
            // A drawing the learn did not open is read as found, without a rebuild or zoom, so its
            // note extents may be off.
            if (!weOpenedIt)
            {
                diagnostics.Add("this drawing was already open, so it was read without a rebuild or a zoom to fit; any note whose extent stayed degenerate is listed below");
            }

            // Bringing the drawing forward is attempted before reading; where it fails, the read
            // goes ahead without the views' sketches and the reason is noted.
            if (Behind(openDrawing) is { } behind)
            {
                diagnostics.Add($"its views' sketches were not read, since {behind}");
            }

            var document = new Ddm.DdmReader(Ddm.DdmReadOptions.ForTheRecord(weOpenedIt),
                    _solidWorksThread.Headroom)
                .ReadOpenDocument(openDrawing, _swApp);
            Logger.Info($"[RefLearn] '{pair.Name}' drawing model read in {document.ReadMs} ms " +
                $"(sheets={document.Sheets.Count} views={document.Views.Count}): " +
                $"{Ddm.DdmReadPhases.Described(document.ReadSummary.PhasesMs)}");

            // A view read without the model it draws measured nothing, so the record waits for a later learn.
            if (use == ReferenceRecordUse.UploadedOnceItsModelIsFound
                && Ddm.DdmModelPresence.ViewReadWithoutItsModel(document) is { } withoutModel)
            {
                diagnostics.Add($"reference record skipped: '{withoutModel}' was read without the model it draws, so nothing it measures was read; it is read again in a later learn once SOLIDWORKS can find that model");
                return null;
            }

            // The sheet formats are saved from a writable copy of the drawing where one can be made.
            var sheetCopyResult = Step(
                "saving the sheet formats",
                () => WritableReferenceCopy.ForSheetFormatsOf(_swApp, openDrawing, pair.DrawingPath));

            // The writable copy is disposed once the record is captured; a null result is allowed
            // by the using statement and falls back to the open drawing.
            using (sheetCopyResult)
            {
                if (sheetCopyResult?.Failure is { } formatProblem)
                {
                    diagnostics.Add($"sheet format: {formatProblem}, so it is saved from the drawing as it opened read-only");
                }

                // The drawing's observed type, with the source model's alongside.
                var drawnType = detected is null ? null : PartTypeDetector.WithItsDrawing(detected, DrawingTypeFacts.Of(document));
                return Ddm.ReferenceRecordCapture.CaptureRead(
                    _swApp,
                    openDrawing,
                    sheetCopyResult?.Doc ?? openDrawing,
                    document,
                    fingerprint,
                    pair.DrawingPath,
                    pair.ModelPath,
                    drawnType,
                    ReferenceRecordWorkDirectory(fingerprint),
                    use != ReferenceRecordUse.KeptLocally);
            }
        }
        catch (Exception ex) when (ex is not SolidWorksModels.SolidWorksStopException)
        {
            diagnostics.Add($"reference record capture failed — {ex.GetType().Name}: {ex.Message}");
            Logger.Warn($"[RefLearn] reference record capture failed for '{pair.Name}': {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Brings the drawing in front of the host window. <c>null</c> once the drawing is in front; the reason otherwise.
    /// </summary>
    private string? Behind(IModelDoc2 drawing)
    {
        try
        {
            return SolidWorksModels.FrontDocument.BringForward(_swApp, drawing);
        }
        catch (COMException ex)
        {
            return $"SOLIDWORKS could not bring it to the front ({ex.Message})";
        }
    }

    /// <summary>The work directory for one reference's record files, keyed by its fingerprint.</summary>
    internal static string ReferenceRecordWorkDirectory(string fingerprint) =>
        Path.Combine(VellafenFolders.Current.Transient(ReferenceRecordsFolder), DrawingFingerprintKey.Bare(fingerprint));

    /// <summary>Removes a reference record's work directory, logging rather than throwing when it cannot.</summary>
    internal static void DeleteWorkDirectory(string? directory)
    {
        // A missing directory is not an error, so deleting twice or deleting a directory never
        // made is harmless.
        if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
        {
            return;
        }

        try
        {
            Directory.Delete(directory, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Logger.Warn($"[RefLearn] reference record work directory not removed: {ex.Message}");
        }
    }

    /// <summary>Renders each open drawing sheet (via the add-in's ScreenshotService) so the model agent sees layout and graphic symbols.</summary>
    private List<SheetImage> TryCaptureSheetImages(IModelDoc2 openDrawing)
    {
        var images = new List<SheetImage>();
        try
        {
            foreach (var sheet in _screenshots.CaptureNamedDrawingSheets(openDrawing))
            {
                // A sheet without a picture file is skipped, so the image list can be shorter than
                // the sheet count.
                if (string.IsNullOrEmpty(sheet.Path) || !File.Exists(sheet.Path))
                {
                    continue;
                }

                try
                {
                    images.Add(new SheetImage(sheet.Sheet, File.ReadAllBytes(sheet.Path)));
                }
                catch
                {
                    // skip an unreadable sheet image
                }
                finally
                {
                    // Each picture file is deleted whether or not it could be read, so no
                    // temporary image is left behind.
                    try { File.Delete(sheet.Path); } catch { }
                }
            }
        }
        catch
        {
            // sheet images are corroboration only — the conventions come from the structure
        }

        return images;
    }

    private static bool LooksLikeTempReference(string reference) =>
        !string.IsNullOrWhiteSpace(reference) &&
        reference.StartsWith("vellafen_ref_", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Pairs each learnable drawing in a package with the model file that shares its pair key (or file name).
    /// A model a drawing does not share a key with is left for <see cref="UnclaimedModels"/>.
    /// </summary>
    internal static List<ReferencePair> PairFiles(ReferenceDrawingPackage package)
    {
        // The pair key where the package gives one, the file name without extension otherwise.
        string KeyOf(ReferenceFile file) =>
            string.IsNullOrWhiteSpace(file.PairKey)
                ? Path.GetFileNameWithoutExtension(file.FileName ?? file.LocalPath ?? "").ToLowerInvariant()
                : file.PairKey.Trim().ToLowerInvariant();

        var pairs = new Dictionary<string, ReferencePair>();
        // A package with no file list yields no pairs.
        foreach (var file in package.Files ?? new List<ReferenceFile>())
        {
            var path = file.LocalPath;
            if (string.IsNullOrWhiteSpace(path))
            {
                continue;
            }

            var kind = DrawingReferenceKinds.For(path);
            // Keys are lowercased, so files differing only in case pair with each other.
            var key = KeyOf(file);
            if (!pairs.TryGetValue(key, out var pair))
            {
                pairs[key] = pair = new ReferencePair();
            }

            if (kind.IsLearnable)
            {
                // A learned drawing already in the pair is replaced only by another learned drawing.
                if (pair.Learning != DrawingReferenceLearning.LearnedDrawing || kind.Learning == DrawingReferenceLearning.LearnedDrawing)
                {
                    pair.DrawingPath = path;
                    pair.DrawingArtifactId = file.ArtifactId;
                    pair.Learning = kind.Learning;
                    pair.Keep = file.Keep;
                    var displayFileName = !string.IsNullOrWhiteSpace(file.FileName)
                        ? file.FileName
                        : !string.IsNullOrWhiteSpace(file.PairKey)
                            ? file.PairKey
                            : Path.GetFileName(path);
                    pair.DisplayName = Path.GetFileNameWithoutExtension(displayFileName);
                }
            }
            else if (kind.PairsWithADrawing)
            {
                pair.ModelPath = path;
                pair.ModelArtifactId = file.ArtifactId;
            }
        }

        // Keys that gathered only a model are dropped here and their models surface through
        // UnclaimedModels.
        return pairs.Values.Where(pair => pair.DrawingPath is not null).ToList();
    }

    /// <summary>Model files no drawing in the package named — paired, in order, with the drawings that named none of them.</summary>
    internal static List<string> UnclaimedModels(ReferenceDrawingPackage package)
    {
        // Claimed by path, case-insensitive.
        var claimed = PairFiles(package)
            .Select(pair => pair.ModelPath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Duplicates are removed ignoring case, so a model listed twice is offered to only one
        // drawing.
        return (package.Files ?? new List<ReferenceFile>())
            .Select(file => file.LocalPath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Where(path => DrawingReferenceKinds.For(path).PairsWithADrawing)
            .Where(path => !claimed.Contains(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private T RunOnUi<T>(Func<T> func) => DrawingHostCall.Run(_solidWorksThread, func);

    /// <summary>One reference as the learn loop is handed it: the pair, its drawing and the drawing's fingerprint.</summary>
    internal sealed record PairToLearn(ReferencePair Pair, string DrawingPath, string Fingerprint);

    /// <summary>What one learn produced: the patterns, the uploads and records kept, and the references withdrawn.</summary>
    internal sealed class LearnedReferences
    {
        public List<ExtractedDrawingPattern> Patterns { get; } = new List<ExtractedDrawingPattern>();

        public HashSet<string> LearnedAgainByName { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public List<(string Fingerprint, ReferencePair Pair)> Uploads { get; } = new List<(string Fingerprint, ReferencePair Pair)>();

        public List<ReferenceRecordBundle> Records { get; } = new List<ReferenceRecordBundle>();

        public List<ReferencePair> Refused { get; } = new List<ReferencePair>();

        public bool LearnedAReference => Patterns.Any(pattern => !PatternAccumulator.IsFailed(pattern));

        /// <summary>Takes one reference's patterns; a reference whose every pattern is a refusal is withdrawn.</summary>
        public void Take(PairToLearn reference, IReadOnlyList<ExtractedDrawingPattern> patterns)
        {
            Patterns.AddRange(patterns);
            // All on an empty list is true, so a reference with no patterns would be withdrawn.
            if (patterns.All(pattern => DrawingStandardUploadFailures.IsRefusal(PatternAccumulator.CodeOf(pattern))))
            {
                Withdraw(reference);
                return;
            }

            // A reference with at least one learned pattern is listed by name even if other sheets
            // of it failed.
            if (patterns.Any(pattern => !PatternAccumulator.IsFailed(pattern)))
            {
                LearnedAgainByName.Add(DrawingFingerprint.NameOf(reference.DrawingPath));
            }
        }

        private void Withdraw(PairToLearn reference)
        {
            Refused.Add(reference.Pair);
            // Uploads are matched by reference identity of the pair, not by name, so a pair with
            // the same name is not removed.
            Uploads.RemoveAll(upload => ReferenceEquals(upload.Pair, reference.Pair));
            // Records are matched by exact fingerprint string here, whereas GapOf and StoreReplica
            // match through DrawingFingerprintKey.
            foreach (var record in Records.Where(record => record.Record.Fingerprint == reference.Fingerprint).ToList())
            {
                Records.Remove(record);
                DeleteWorkDirectory(Path.GetDirectoryName(record.RecordPath));
            }
        }

        /// <summary>What keeps a reference from having a measured replica.</summary>
        public ReplicaGap GapOf(PairToLearn reference)
        {
            if (reference.Pair.Learning == DrawingReferenceLearning.PdfDocumentOnly)
            {
                return ReplicaGap.Pdf;
            }

            // The first record matching the fingerprint decides the gap; a later duplicate is not
            // consulted.
            var bundle = Records.FirstOrDefault(record => DrawingFingerprintKey.Matches(record.Record.Fingerprint, reference.Fingerprint));
            if (bundle?.Record?.Document is null)
            {
                return ReplicaGap.NotRecorded;
            }

            return bundle.Record.Model?.Measure is not null ? ReplicaGap.None : ReplicaGap.PartNotFound;
        }

        public void StoreReplicasIn(ReplicaStore store, CompanyDrawingStandard standard)
        {
            foreach (var record in Records)
            {
                StoreReplica(store, standard, record);
            }
        }

        public void DeleteRecordWorkDirectories()
        {
            foreach (var record in Records)
            {
                DeleteWorkDirectory(Path.GetDirectoryName(record.RecordPath));
            }
        }
    }

    /// <summary>Why a reference was not learned.</summary>
    /// <param name="Code">The token the refusal is coded with; null where only a reason is known.</param>
    /// <param name="Detail">What the code alone does not say — the offending item's value.</param>
    internal sealed record Unlearned(string? Code, string Reason, string? Detail = null)
    {
        /// <summary>A refusal that carries one of the store's codes, worded from the code.</summary>
        public static Unlearned Coded(string code, string? detail = null) =>
            new(code, ReferenceRefusalWords.For(code), detail);

        /// <summary>An uncoded cause.</summary>
        public static Unlearned Because(string reason) => new(null, reason);
    }

    /// <summary>Everything one reference's model call needs, bundled so the call reads as one unit.</summary>
    private sealed record ReferenceLearning(
        ReferenceExtractionAgent Agent,
        ReferencePair Pair,
        string Fingerprint,
        ModelContextSummary? Model,
        PartTypeDecision? Detected,
        ReferenceRecordBundle? Record);

    /// <summary>An open drawing the learn read a reference through — and whether the learn is the one that opened it.</summary>
    internal sealed record HeldReference(BorrowedModel Borrowed)
    {
        /// <summary>
        /// A failed borrow exposes no document even if one was opened, so callers test Doc for null
        /// rather than checking the failure.
        /// </summary>
        public IModelDoc2? Doc => Borrowed.Failure is null ? Borrowed.Doc : null;

        public bool WeOpenedIt => Borrowed.OpenedToRead;
    }

    /// <summary>One rendered drawing sheet handed to the model for layout and graphic-symbol reading, by the sheet's OWN name.</summary>
    internal sealed record SheetImage(string Sheet, byte[] Png);

    /// <summary>One sheet of a learned reference, with its read.</summary>
    internal sealed record LearnedSheetRead(LearnedSheetRole Role, DrawingStructure Structure);

    /// <summary>Everything one reference read produced, or what refused it.</summary>
    internal sealed record ReferenceRead(
        DrawingStructure Structure,
        IReadOnlyList<SheetImage> Images,
        ModelContextSummary? Model,
        ReferenceRecordBundle? Record,
        Unlearned? Refusal = null,
        PartTypeDecision? Detected = null)
    {
        /// <summary>
        /// The drawing's sheets it is learned from, each with its own read. Empty when no sheet was told apart.
        /// </summary>
        public IReadOnlyList<LearnedSheetRead> Sheets { get; init; } = Array.Empty<LearnedSheetRead>();

        /// <summary>A read refused before anything was inspected.</summary>
        public static ReferenceRead Refused(string drawingPath, Unlearned refusal) => new(
            new DrawingStructure { File = Path.GetFileName(drawingPath), Path = drawingPath },
            Array.Empty<SheetImage>(),
            Model: null,
            Record: null,
            refusal);
    }

    /// <summary>One reference as paired by <see cref="PairFiles"/>: its drawing, its model and how it is learned.</summary>
    internal sealed class ReferencePair
    {
        public string? DrawingPath { get; set; }
        public string? ModelPath { get; set; }

        /// <summary>The package artifact ids of the matched drawing and model; null where nothing was matched.</summary>
        public string? DrawingArtifactId { get; set; }
        public string? ModelArtifactId { get; set; }

        /// <summary>The reference's own name, carried from the package.</summary>
        public string? DisplayName { get; set; }

        /// <summary>
        /// The name a report uses for the reference; falls back to the drawing's file name when it has no display name.
        /// </summary>
        public string Name => string.IsNullOrWhiteSpace(DisplayName)
            ? Path.GetFileNameWithoutExtension(DrawingPath ?? "")
            : DisplayName;

        /// <summary>The drawing's file name.</summary>
        public string DrawingFile => Path.GetFileName(DrawingPath ?? "");

        /// <summary>The file's own keep flag from the package.</summary>
        public bool Keep { get; set; }

        /// <summary>How this drawing is learned.</summary>
        public DrawingReferenceLearning Learning { get; set; } = DrawingReferenceLearning.Uninterpreted;
    }
}
