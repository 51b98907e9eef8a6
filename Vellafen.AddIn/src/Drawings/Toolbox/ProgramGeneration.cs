using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Program;
using Vellafen.Drawings.Drafting;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Execution.Journal;
using Vellafen.Drawings.Execution.Toolbox;
using Vellafen.Drawings.Qa;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.AddIn.Core.Drawings.Toolbox;

/// <summary>
/// The executable drawing generation: the <see cref="DrawingProgram"/> a drafting
/// plan carries is <i>interpreted</i> rather than hand-driven.
/// </summary>
public static class ProgramGeneration
{
    private const string SavedFile = "saved file";

    /// <summary>
    /// Why this run will not interpret its program, or <c>null</c> when it will.
    /// </summary>
    /// <remarks>
    /// The program must exist, must not show an exploded view, and must have a model
    /// to be lowered against.
    /// </remarks>
    public static string? Unrunnable(DrawingPlan plan, ModelContextSummary? model)
    {
        ArgumentNullException.ThrowIfNull(plan);

        if (plan.Program == null)
        {
            // Each reason names the fallback the caller takes, and a null return is the only case
            // in which the program is interpreted.
            return "the drafting compiler produced no program for this plan, so the stage loop built the drawing instead";
        }

        if (ExplodedModelPrep.PlanShowsAnExplodedView(plan))
        {
            return "the plan shows an exploded view, which the drafting compiler cannot draw, so the stage loop built the drawing instead";
        }

        return model == null
            ? "the model could not be read, so no program could be lowered from the plan"
            : null;
    }

    /// <summary>
    /// Lowers the plan against the already-read model into the ordered op list the
    /// interpreter runs.
    /// </summary>
    public static IReadOnlyList<ProgramOp> Lower(
        DrawingPlan plan,
        ModelContextSummary? model,
        DateTime today,
        string? modelPath)
        => ProgramLowering.Lower(new ProgramLoweringInput
        {
            Program = plan.Program!,
            Model = model,
            Today = today,
            ModelPath = modelPath,
            TemplatePath = plan.Meta.TemplatePath,
            TemplateSource = plan.Meta.TemplateSource,
            DraftingStandard = plan.Meta.Standard ?? "ASME"
        });

    /// <summary>
    /// Runs the ops and records the run's own artifact. The run's findings become
    /// the drawing's warnings, so a tally caller sees what the generation itself said.
    /// </summary>
    public static DrawingResult Run(
        IProgramHost host,
        DrawingRecords records,
        string drawingPath,
        IReadOnlyList<ProgramOp> ops,
        bool replayed,
        DrawingProgram? program = null,
        ModelContextSummary? model = null)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(records);
        ArgumentNullException.ThrowIfNull(ops);

        ProgramRunReport report = new ProgramExecutor(host).Execute(ops);
        // The report's save path is preferred because a save can write somewhere other than the
        // requested path; drawingPath is used only when no save path came back.
        string recordedFile = report.Save.Path ?? drawingPath;
        List<string> warnings = new(report.Save.Notices);
        // A failure to write the record becomes a warning; it never fails the run.
        string? recorded = Recorded(records, recordedFile, ops, report, program, model);
        if (recorded != null)
        {
            warnings.Add(recorded);
        }

        // the named trail of a run
        Logger.Info(
            $"[DrawingProgram] {Path.GetFileName(recordedFile)} ops={ops.Count} " +
            $"dispatched={report.Dispatched.Count} snapshots={report.Snapshots.Count} " +
            $"hash={report.OpsHash} saved={report.Save.Saved} saveVerified={report.Save.Verified} " +
            $"built={report.Save.HashBefore} reopened={report.Save.HashAfter}");

        return new DrawingResult
        {
            Success = report.Save.Saved,
            Message = Tally(report),
            DrawingPath = report.Save.Path,
            PassedOver = report.Save.PassedOver,
            Replaced = report.Save.Replaced,
            IsDraft = true,
            Warnings = warnings,
            CreatedViews = report.CreatedViews.ToList(),

            // a save finding is reported as required work that was skipped
            SkippedRequired = report.Save.Finding == null
                ? report.SkippedRequired.ToList()
                : report.SkippedRequired.Append(SavedFile + ": " + report.Save.Finding).ToList(),
            SkippedOptional = report.SkippedOptional.ToList(),

            Outcome = DrawingOutcomeBuilder.FromProgramRun(report, replayed, 0, 0)
        };
    }

    private static string Tally(ProgramRunReport report)
    {
        int done = report.Runs.Count(run => run.State == ProgramOpState.Did);
        int short_ = report.Runs.Count(run => run.State == ProgramOpState.Deviated);
        int noop = report.Runs.Count(run => run.State == ProgramOpState.NoEffect);
        int skipped = report.Runs.Count(run => run.State == ProgramOpState.Skipped);
        return $"{done} of {report.Runs.Count} op(s) did what they claimed, {short_} drew theirs but missed an " +
               $"expectation, {noop} drew nothing, {skipped} never ran " +
               "because something they depend on produced nothing.";
    }

    /// <summary>
    /// What the run read, shaped for the op-plan artifact.
    /// </summary>
    private static ProgramModelRead? ReadOf(ModelContextSummary? model)
    {
        ModelGeometryIndex? index = model?.Geometry;
        return index == null
            ? null
            : new ProgramModelRead(
                index.FaceCount,
                index.EdgeCount,
                index.Features.Count,
                index.Holes.Count,
                index.Components.Count,
                index.Truncated,
                index.Diagnostics.ToList())
            {
                Cylinders = index.Cylinders.Count,
                AngledFaces = index.AngledFaces.Count,
                Fingerprint = FingerprintOf(index)
            };
    }

    /// <summary>
    /// A short hash of the features and holes the model read found; positions are
    /// left out.
    /// </summary>
    private static string FingerprintOf(ModelGeometryIndex geometry)
    {
        // Only type, name and face count of each feature and kind, feature and diameter to three
        // decimals of each hole go in, so moving geometry does not change the fingerprint; "//"
        // separates the two lists.
        string raw = string.Join("|", geometry.Features.Select(
                feature => $"{feature.TypeName}:{feature.Name}:{feature.FaceCount}")) +
            "//" + string.Join("|", geometry.Holes.Select(
                hole => $"{hole.Kind}:{hole.FeatureName}:{hole.DiameterMm:0.###}"));
        return Sha(raw);
    }

    private static string Sha(string text)
        => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text)))[..16].ToLowerInvariant();

    private static string? Recorded(
        DrawingRecords records,
        string drawingPath,
        IReadOnlyList<ProgramOp> ops,
        ProgramRunReport report,
        DrawingProgram? program,
        ModelContextSummary? model)
        => ProgramOpsFile.Write(records, new ProgramOpsFile
        {
            OpsHash = report.OpsHash,
            DrawingPath = drawingPath,
            WrittenUtc = DateTimeOffset.UtcNow.UtcDateTime.ToString("O"),
            Ops = ops.ToList(),

            // the prose that would otherwise die with the generation
            Rationale = program?.Rationale.ToList() ?? [],
            Markers = program?.Markers.ToList() ?? [],
            ModelRead = ReadOf(model)
        });
}
