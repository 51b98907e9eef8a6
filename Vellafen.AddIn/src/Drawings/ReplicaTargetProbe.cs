using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Execution.Toolbox;
using Vellafen.Drawings.Reference.Ddm;
using Vellafen.Drawings.Replica;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// Reads what a replica target is judged by out of a SolidWorks model this server borrows for the
/// reading. A model that cannot be borrowed is reported as unread, naming why, and where a model of
/// the same name already holds the path, the answer names that namesake as holding it open.
/// </summary>
public sealed class ReplicaTargetProbe
{
    private readonly ISldWorks _swApp;
    private readonly ISolidWorksThreadDispatcher _solidWorksThread;

    public ReplicaTargetProbe(ISldWorks swApp, ISolidWorksThreadDispatcher solidWorksThread)
    {
        _swApp = swApp ?? throw new ArgumentNullException(nameof(swApp));
        _solidWorksThread = solidWorksThread ?? throw new ArgumentNullException(nameof(solidWorksThread));
    }

    /// <summary>Measures whether the model at <paramref name="modelPath"/> is what a rebuild would measure.</summary>
    public ReplicaTarget Measure(string modelPath)
    {
        // The label names only the file, since a namesake in another folder is what the measure is
        // there to tell apart.
        var label = "measuring '" + System.IO.Path.GetFileName(modelPath) + "' to tell it from another model of that name";

        // The reading runs on the SolidWorks thread and within the whole-document budget; Read
        // alone does neither.
        return DrawingHostCall.RunWithin(
            _solidWorksThread, label, ToolBudgets.WholeDocument, () => Read(modelPath));
    }

    /// <summary>
    /// The reading without the wait it needs: the target alone, with no references read.
    /// </summary>
    public ReplicaTarget Read(string modelPath)
        => Borrowing(modelPath, (doc) =>
            new RecordedModel(ReplicaTargetReader.Read(doc, modelPath), Reading: null)).Target;

    /// <summary>
    /// The target and the references of its configurations, from one borrowing of the model:
    /// the references are read for the configurations asked for, against the target's measure.
    /// </summary>
    public RecordedModel ReadForTheRecord(
        string modelPath,
        IEnumerable<string> configurations,
        List<string> diagnostics)
        => Borrowing(modelPath, (doc) =>
        {
            var target = ReplicaTargetReader.Read(doc, modelPath);

            return new RecordedModel(
                target,
                ReferenceModelReader.Read(
                    doc, Path.GetFileName(modelPath), target.Measure, configurations, diagnostics));
        });

    /// <summary>
    /// Every outcome comes back as a RecordedModel, so callers never see a borrow failure or a COM
    /// exception as a throw.
    /// </summary>
    private RecordedModel Borrowing(string modelPath, Func<IModelDoc2, RecordedModel> read)
    {
        try
        {
            // The borrowed model is disposed on every path out, including when read throws.
            using var borrowed = BorrowedModel.Of(_solidWorksThread, _swApp, modelPath);

            var failure = borrowed.Failure;

            // A null failure is the only case in which the document is read at all.
            if (failure is null)
                return read(borrowed.Doc);

            // A model of the same name that already holds the path is reported as the one holding it open.
            var unread = ReplicaTarget.Unread(modelPath, failure);

            // The namesake is named only when its open path is known; otherwise the answer stays a
            // plain unread.
            if (borrowed.HeldByNamesake?.OpenPath is { } held)
                unread = unread with { HeldOpen = new DrawingHeldOpen.ByANamesake(held) };

            return new RecordedModel(unread);
        }
        catch (COMException comEx)
        {
            // A model that SolidWorks throws on is answered as unread, naming the exception.
            return new RecordedModel(ReplicaTarget.Unread(modelPath, comEx.GetType().Name + ": " + comEx.Message));
        }
    }
}
