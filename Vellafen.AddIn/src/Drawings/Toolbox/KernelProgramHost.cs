using System;
using System.Collections.Generic;
using System.IO;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Execution.Toolbox;
using Vellafen.Drawings.Execution.Toolbox.Verification;
using Vellafen.Drawings.Reference.Ddm;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.Drawings.Toolbox;

/// <summary>
/// The real host the Program interpreter runs against inside SolidWorks: every
/// dispatch is a <see cref="DrawingEditRequest"/> carried to
/// <see cref="ToolDispatchKernel.Apply"/>, and the phase copies its snapshots take
/// are tracked so they are discarded together with the host.
/// </summary>
public sealed class KernelProgramHost : IProgramHost, IDisposable
{
    /// <summary>How long reading the sheet size may take on the SolidWorks thread.</summary>
    internal static readonly TimeSpan SheetReadBudget = TimeSpan.FromSeconds(10);

    private readonly ToolDispatchKernel _kernel;
    private readonly ISolidWorksThreadDispatcher _dispatcher;
    private readonly Func<ISldWorks?> _swApp;
    /// <summary>
    /// Phase copies are collected only from Ok snapshots, and Dispose discards each of them
    /// whatever happened to the save.
    /// </summary>
    private readonly List<string> _phaseCopies = new();
    /// <summary>
    /// The drawing's file; after <see cref="Save"/> has written it, the path the
    /// save reported.
    /// </summary>
    private string? _drawingPath;
    /// <summary>
    /// Set only by the generation-mode constructor; when null, the host works on the drawing file
    /// itself and never builds into a separate copy.
    /// </summary>
    private readonly DrawingBuildCopy? _build;
    private readonly IReadOnlyList<KeepOutZone>? _keepOuts;
    private readonly DrawingRun _run;
    /// <summary>
    /// Once a save succeeds the build copy has become the drawing, so DocumentPath switches to the
    /// saved file and Dispose no longer discards the copy.
    /// </summary>
    private bool _savedOver;

    /// <summary>The generation's mode: the drawing is built into an unsaved copy first.</summary>
    public KernelProgramHost(
        ToolDispatchKernel kernel,
        ISolidWorksThreadDispatcher dispatcher,
        Func<ISldWorks?> swApp,
        DrawingBuildCopy build,
        IReadOnlyList<KeepOutZone>? keepOuts,
        DrawingRun run)
        : this(kernel, dispatcher, swApp, (build ?? throw new ArgumentNullException(nameof(build))).DrawingPath, keepOuts, run)
    {
        // Assigned after the chained constructor has run, so every null check there has already
        // passed before the build copy is recorded.
        _build = build;
    }

    public KernelProgramHost(
        ToolDispatchKernel kernel,
        ISolidWorksThreadDispatcher dispatcher,
        Func<ISldWorks?> swApp,
        string drawingPath,
        IReadOnlyList<KeepOutZone>? keepOuts,
        DrawingRun run)
    {
        _kernel = kernel ?? throw new ArgumentNullException(nameof(kernel));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _swApp = swApp ?? throw new ArgumentNullException(nameof(swApp));
        _drawingPath = drawingPath ?? throw new ArgumentNullException(nameof(drawingPath));
        // May be null, and is passed to the kernel unchanged on every dispatch.
        _keepOuts = keepOuts;
        _run = run ?? throw new ArgumentNullException(nameof(run));
    }

    /// <summary>
    /// Dispatches go to DocumentPath, so until a save succeeds in generation mode they edit the
    /// build copy, not the user's drawing.
    /// </summary>
    public ToolReceipt Dispatch(DrawingEditRequest request)
        => _kernel.Apply(DocumentPath, request, _keepOuts, _run);

    /// <summary>
    /// Takes a phase copy through the kernel; the copies it creates are discarded
    /// when the host is disposed.
    /// </summary>
    public ToolReceipt Snapshot()
    {
        ToolReceipt receipt = _kernel.Snapshot(DocumentPath, _run);
        if (receipt.Status == ToolStatus.Ok)
        {
            // Copies from a failed snapshot are not tracked here, so the host never discards them.
            _phaseCopies.AddRange(receipt.Created);
        }

        return receipt;
    }

    /// <summary>
    /// The open sheet's width and height in millimetres, read on the SolidWorks
    /// thread within <see cref="SheetReadBudget"/>.
    /// </summary>
    public double[]? SheetExtentMm() => DrawingHostCall.RunWithin(
        _dispatcher,
        "reading the sheet size of '" + DrawingName + "'",
        SheetReadBudget,
        ReadSheetExtentMm);

    /// <summary>
    /// What the file the plan produced now holds, read off it as the verification
    /// gates read any drawing.
    /// </summary>
    public DrawingDocumentModel? ReadDocument() => DrawingHostCall.RunWithin(
        _dispatcher,
        "reading '" + DrawingName + "' back",
        ToolBudgets.WholeDocument,
        ReadDocumentModel);

    /// <summary>
    /// Puts the plan's drawing on disk at <see cref="DrawingName"/>, replacing
    /// whatever is there.
    /// </summary>
    public DrawingSaveResult Save()
    {
        DrawingSaveResult result = DrawingHostCall.RunWithin(
            _dispatcher,
            "saving '" + DrawingName + "'",
            ToolBudgets.WholeDocument,
            SaveTheDrawing);
        // A failed save sets this back to false, so a later Dispose again treats the build copy as
        // unsaved and discards it.
        _savedOver = result.Saved;
        if (result is { Saved: true, Path: { } path })
        {
            // The save may report a different path from the one the host started with; later
            // reads, reopens and names then use the reported one.
            _drawingPath = path;
        }

        return result;
    }

    /// <summary>
    /// Closes whatever holds the drawing file, if anything, then opens the file again
    /// so the user sees the drawing the tool wrote rather than the one they had before.
    /// </summary>
    public string? Reopen() => DrawingHostCall.RunWithin(
        _dispatcher,
        "closing and reopening '" + DrawingName + "'",
        ToolBudgets.WholeDocument,
        ReopenTheDrawing);

    private double[]? ReadSheetExtentMm()
    {
        // Runs on the SolidWorks thread via RunWithin; a null from SheetMeasure (not open, no
        // sheet, zero size) comes back as null rather than an error.
        StatementSheet? sheet = SheetMeasure.Of(_swApp()!, DocumentPath);
        return sheet == null
            ? null
            : new[] { UnitConvert.MetersToMm(sheet.WidthM), UnitConvert.MetersToMm(sheet.HeightM) };
    }

    private DrawingDocumentModel? ReadDocumentModel()
    {
        try
        {
            ISldWorks? swApp = _swApp();
            // Polylines are left out of this read-back.
            DdmReadOptions options = new() { IncludePolylines = false };
            IModelDoc2 open = OpenDocument.At(swApp, DocumentPath)
                ?? throw new InvalidOperationException(DrawingTargetReplies.NotOpen(DocumentPath));
            return new DdmReader(options, _dispatcher.Headroom).ReadOpenDocument(open, swApp!);
        }
        catch (Exception ex) when (ex is not SolidWorksStopException)
        {
            Logger.Warn($"[DrawingProgram] '{DrawingName}' could not be read " +
                $"({ex.GetType().Name}: {ex.Message}), so the save gate has nothing to compare");
            return null;
        }
    }

    private DrawingSaveResult SaveTheDrawing()
    {
        DrawingBuildCopy? build = _build;
        // Without a build copy the drawing is saved where it is; with one, the built copy is
        // delivered over the drawing.
        return build == null
            ? _kernel.Writer.Save(_swApp()!, _drawingPath!)
            : DeliverTheDrawing(build);
    }

    /// <summary>
    /// Saves what was built in the copy as the drawing, and removes the copy once
    /// the save succeeded.
    /// </summary>
    private DrawingSaveResult DeliverTheDrawing(DrawingBuildCopy build)
    {
        ISldWorks? swApp = _swApp();
        IModelDoc2? built = build.Built(swApp!);
        if (built == null)
        {
            return DrawingSaveResult.NotAttempted($"nothing was built in '{CopyName(build)}' to save as '{DrawingName}'");
        }

        DrawingSaveResult result = build.Deliver(swApp!, built);
        // The copy is removed only after a successful save, so a failed delivery still leaves the
        // built work on disk.
        if (result.Saved)
        {
            string? failure = build.RemoveCopy();
            // A copy that was not removed is only logged; the save still counts as done.
            if (failure != null)
            {
                Logger.Warn($"[DrawingProgram] '{DrawingName}' was saved but '{CopyName(build)}' was not removed: {failure}");
            }
        }

        return result;
    }

    private string? DiscardTheCopy(DrawingBuildCopy build)
    {
        ISldWorks? swApp = _swApp();
        IModelDoc2? built = build.Built(swApp!);
        // A copy that is no longer open only needs its file removed; an open one goes through
        // Discard.
        return built == null
            ? build.RemoveCopy()
            : build.Discard(swApp!, built);
    }

    /// <summary>
    /// Reopens the drawing the run left behind.
    /// </summary>
    private string? ReopenTheDrawing()
    {
        ISldWorks? swApp = _swApp();
        // Close what still holds the file, then reopen what is on disk, which is
        // what the user will see.
        IModelDoc2? open = OpenDocument.At(swApp, _drawingPath);
        // The file is closed only if something still holds it open; a close that fails returns at
        // once, so the file is never reopened while another document still holds it.
        if (open != null)
        {
            string? failure = DrawingDocumentCycle.Close(swApp!, open, _drawingPath!);
            if (failure != null)
            {
                return failure;
            }
        }

        // A missing or unreadable file is reported, not assumed.
        DrawingReopenFailure? failed = DrawingDocumentCycle.Open(swApp!, _drawingPath!);
        return failed == null ? null : "OpenDoc6 could not read it back (" + failed.Describe() + ")";
    }

    /// <summary>
    /// Example: in generation mode before a successful save this is the copy's path; after it, or
    /// without a build copy, it is _drawingPath.
    /// </summary>
    private string DocumentPath => _build is { } build && !_savedOver
        ? build.CopyPath
        : _drawingPath!;

    private string DrawingName => Path.GetFileName(_drawingPath!);

    private static string CopyName(DrawingBuildCopy build) => Path.GetFileName(build.CopyPath);

    /// <summary>
    /// Discards the phase copies and, unless the save wrote over the drawing, the
    /// unsaved build copy — except when SolidWorks has stopped answering.
    /// </summary>
    public void Dispose()
    {
        // Phase copies are discarded before the build-copy checks, so they go even when the method
        // returns early.
        foreach (string copy in _phaseCopies)
        {
            _kernel.Discard(copy);
        }

        _phaseCopies.Clear();

        // The generation mode's only copy is the file the drawing was built in; when
        // the save wrote it over the user's drawing there is nothing to remove.
        DrawingBuildCopy? build = _build;
        if (build == null || _savedOver)
        {
            return;
        }

        // When the COM session is suspect, no further calls are made into SolidWorks; the copy
        // stays on disk and the drawing is left unchanged.
        if (SolidWorksComHealth.IsSuspect)
        {
            Logger.Warn($"[DrawingProgram] SolidWorks stopped answering, so '{CopyName(build)}' is left for the next " +
                $"run of this model to close and overwrite, and '{DrawingName}' is as it was");
            return;
        }

        // TidyUp with the shorter DiscardBudget keeps the cleanup from holding up a run whose
        // outcome is already settled.
        string? failure = DrawingHostCall.TidyUp(
            _dispatcher,
            "discarding the unsaved '" + CopyName(build) + "'",
            DiscardBudget,
            () => DiscardTheCopy(build));
        if (failure != null)
        {
            Logger.Warn("[DrawingProgram] '" + CopyName(build) + "' was not discarded: " + failure);
        }
    }

    /// <summary>
    /// The window for discarding, deliberately short: this runs after the run is
    /// already decided.
    /// </summary>
    private static readonly TimeSpan DiscardBudget = TimeSpan.FromSeconds(20);
}
