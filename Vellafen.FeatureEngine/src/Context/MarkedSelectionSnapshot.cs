namespace Vellafen.FeatureEngine.Context;

using System.Diagnostics.CodeAnalysis;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

/// <summary>
/// Remembers what the engineer had picked, so the build can put it back once an insert has taken
/// its own selection.
/// </summary>
public sealed class MarkedSelectionSnapshot
{
    // The flags the put-back uses: the selection is cleared whole before it is restored, each
    // pick is appended to the ones before it, and no popup is shown.
    private const bool ClearAll = true;
    private const bool Append = true;
    private const bool NoPopup = false;

    // What a trace names when it does not name a single pick: the count read at either end, and
    // the pieces of a pick that could not be read at all.
    private const string WholeSelection = "the number of selected items";
    private const string NoObject = "SolidWorks returned no object for it";
    private const string NoSelectionManager = "the document no longer has a selection manager";
    private const string NoOwnSelect = "it has no Select of its own";

    // Names a pick by its index alone, for reads whose names are never reported.
    private static readonly Func<ISelectionMgr, int, string> Unnamed = (_, index) => $"item {index}";

    /// <summary>One pick: the object selected and the mark it was selected with.</summary>
    private readonly record struct Pick(object Target, int Mark);

    /// <summary>
    /// A pick together with the name it is reported under and, where one could be read, the
    /// persistent id it can be re-found by after a rebuild.
    /// </summary>
    private sealed record Picked(Pick Pick, string Name, string? PersistentId = null);

    /// <summary>Everything the selection held: what it kept, and what it could not.</summary>
    private sealed record SelectionRead(List<Picked> Picked, List<SelectionFault> Faults);

    /// <summary>
    /// The SelectData that carries a pick's mark back into the selection, or the reason none could
    /// be made. A pick without a mark needs no carrier.
    /// </summary>
    private sealed record MarkCarrier(SelectData? Data, string? Unmade)
    {
        public static MarkCarrier For(ISelectionMgr selMgr, int mark)
        {
            // Mark 0 is treated as no mark, so no SelectData is created and the selects receive a
            // null carrier.
            if (mark == 0)
            {
                // Both fields are null here, which means that no carrier is needed, not that one
                // failed to be made.
                return new MarkCarrier(null, null);
            }

            try
            {
                var data = selMgr.CreateSelectData();
                data.Mark = mark;
                return new MarkCarrier(data, null);
            }
            catch (Exception e)
            {
                // The reason is kept rather than thrown, so each later select can report it for
                // this pick without aborting the whole put-back.
                return new MarkCarrier(null, $"no SelectData could be made to carry its mark {mark} ({Describe(e)})");
            }
        }
    }

    private MarkedSelectionSnapshot(IModelDoc2? doc, IReadOnlyList<Picked> picked, Action<SelectionFault> report)
    {
        _doc = doc;
        _picked = picked;
        _report = report;
    }

    private readonly IModelDoc2? _doc;
    private readonly IReadOnlyList<Picked> _picked;

    // Every pick that could not be put back is reported here, so no selection is lost silently.
    private readonly Action<SelectionFault> _report;
    public int Count => _picked.Count;

    /// <summary>
    /// Reads the current selection, so a caller can <see cref="PutBackIfChanged"/> later.
    ///
    /// <para><paramref name="report"/> receives everything that went wrong while reading, and
    /// later everything that could not be put back.</para>
    /// </summary>
    public static MarkedSelectionSnapshot Capture(IModelDoc2? doc, Action<SelectionFault> report)
    {
        ArgumentNullException.ThrowIfNull(report);

        // Capture names each pick by its selection type for the report; the comparison reads in
        // PutBackIfChanged use index-only names because those names are never reported.
        var read = Read(doc, static (mgr, index) => NameOf(mgr, index));
        foreach (var fault in read.Faults)
        {
            report(fault);
        }
        return new MarkedSelectionSnapshot(doc, read.Picked, report);
    }

    /// <summary>
    /// Like <see cref="Capture"/>, but also records each pick's persistent id, so a put-back after
    /// a rebuild can re-find the object the pick named.
    /// </summary>
    public static MarkedSelectionSnapshot CaptureWithPersistentIds(IModelDoc2? doc, Action<SelectionFault> report)
    {
        var captured = Capture(doc, report);
        // Without a document there is nothing to look ids up in, so the plain capture is returned
        // as it is.
        return doc is null ? captured : captured.KnownBy(doc);
    }

    /// <summary>
    /// Returns a new snapshot rather than changing this one; every pick keeps its name and mark and
    /// only gains an id, which may be null.
    /// </summary>
    private MarkedSelectionSnapshot KnownBy(IModelDoc2 doc)
        => new(doc, _picked.Select(picked => picked with
        {
            PersistentId = EntityPidReader.TryGetEntityPid(doc, picked.Pick.Target),
        }).ToList(), _report);

    // A pick with a persistent id is re-found through it; where that id is missing or cannot be
    // resolved, the pick itself goes back.
    private static object? Refound(IModelDoc2 doc, Picked picked)
    {
        var persistentId = picked.PersistentId;
        // The resolver's failure reason is discarded because falling back to the old pick is the
        // whole recovery; the pick only surfaces as a fault if that select also fails.
        return persistentId is not null
            && PersistentReferenceResolver.TryResolve(doc, persistentId, out var found, out _)
            && found is not null
            ? found
            : picked.Pick.Target;
    }

    /// <remarks>
    /// Puts one pick back, first through the object's own Select and then through the selection
    /// list. When both fail, <paramref name="failure"/> names why.
    /// </remarks>
    private static bool TryPutBack(
        ISelectionMgr selMgr,
        object target,
        int mark,
        [NotNullWhen(false)] out string? failure)
    {
        var carrier = MarkCarrier.For(selMgr, mark);
        // Cleared here so a success leaves failure null, which NotNullWhen(false) promises.
        failure = null;

        // The object's own Select comes first.
        var ownFailure = OwnSelect(target, carrier, mark);
        if (ownFailure is null)
        {
            return true;
        }

        // The selection list is the fallback for an object that has no Select of its own or
        // refused it.
        if (ListSelect(selMgr, target, carrier) is not { } ownException)
        {
            return true;
        }

        // When both attempts fail for the same reason, such as a carrier that could not be made,
        // the reason is reported once rather than twice.
        failure = ownFailure == ownException ? ownException : ownFailure + "; " + ownException;
        return false;
    }

    // One Select per kind of object, because they do not share one.
    private static string? OwnSelect(object target, MarkCarrier carrier, int mark) => target switch
    {
        IComponent2 component => carrier.Unmade ?? Selected("Select4", () => component.Select4(Append, carrier.Data, NoPopup)),
        IEntity entity        => carrier.Unmade ?? Selected("Select4", () => entity.Select4(Append, carrier.Data)),
        IFeature feature      => Selected("Select2", () => feature.Select2(Append, mark)),
        IAnnotation note      => carrier.Unmade ?? Selected("Select3", () => note.Select3(Append, carrier.Data)),
        _ => NoOwnSelect,
    };

    // Adds the object to the selection list with its mark.
    private static string? ListSelect(ISelectionMgr selMgr, object target, MarkCarrier carrier)
        => carrier.Unmade ?? Selected("AddSelectionListObject", () => selMgr.AddSelectionListObject(target, carrier.Data));

    private ISelectionMgr? Cleared(IModelDoc2 doc)
    {
        try
        {
            if (doc.SelectionManager is not ISelectionMgr selMgr)
            {
                // Nothing can be put back without a selection manager, so every pick is reported
                // lost rather than none.
                ReportEveryPickLost(NoSelectionManager);
                return null;
            }

            // Restore appends every pick, so the selection is emptied first; otherwise whatever
            // the insert left selected would stay mixed in with the engineer's picks.
            doc.ClearSelection2(ClearAll);
            return selMgr;
        }
        catch (Exception e)
        {
            ReportEveryPickLost($"the selection could not be cleared to put it back ({Describe(e)})");
            return null;
        }
    }

    private void ReportEveryPickLost(string detail)
    {
        foreach (var picked in _picked)
        {
            _report(new SelectionFault(SelectionStage.PutBack, picked.Name, detail));
        }
    }

    private static string? Selected(string member, Func<bool> select)
    {
        try
        {
            // A false return and a thrown exception both become a reason string, so a caller only
            // has to check for null.
            return select() ? null : $"{member} would not take it";
        }
        catch (Exception e)
        {
            return $"{member} refused it ({Describe(e)})";
        }
    }

    // A mark that cannot be read is reported, and the pick goes back unmarked.
    private static int MarkOf(ISelectionMgr selMgr, int index, string name, SelectionRead read)
    {
        try
        {
            return selMgr.GetSelectedObjectMark(index);
        }
        catch (Exception e)
        {
            read.Faults.Add(new SelectionFault(SelectionStage.Read, name, $"its mark could not be read, so it goes back unmarked ({Describe(e)})"));
            // Zero is the no-mark value that MarkCarrier.For recognises, so the pick is still kept
            // and goes back plainly selected.
            return 0;
        }
    }

    private static SelectionRead Read(IModelDoc2? doc, Func<ISelectionMgr, int, string> naming)
    {
        var picked = new List<Picked>();
        var faults = new List<SelectionFault>();
        var read = new SelectionRead(picked, faults);
        if (doc is null)
        {
            // A null document reads as an empty selection, so a snapshot of it never restores
            // anything.
            return read;
        }

        ISelectionMgr? selMgr;
        int count;
        try
        {
            selMgr = doc.SelectionManager as ISelectionMgr;
            // -1 asks for the count across all marks; a missing selection manager counts as zero.
            count = selMgr?.GetSelectedObjectCount2(-1) ?? 0;
        }
        catch (Exception e)
        {
            // A count that cannot be read ends the read with no picks at all, because no index can
            // be trusted.
            faults.Add(new SelectionFault(SelectionStage.Read, WholeSelection, Describe(e)));
            return read;
        }

        if (selMgr is null)
        {
            return read;
        }

        // 1-based: SolidWorks indexes its selection list from 1, and an index of 0 has no meaning.
        for (var index = 1; index <= count; index++)
        {
            ReadItem(selMgr, index, naming(selMgr, index), read);
        }
        return read;
    }

    // Reads one selected object and its mark; an object that cannot be read is reported instead.
    private static void ReadItem(ISelectionMgr selMgr, int index, string name, SelectionRead read)
    {
        object target;
        try
        {
            // -1 reads the object regardless of its mark, matching the count read above.
            target = selMgr.GetSelectedObject6(index, -1);
        }
        catch (Exception e)
        {
            read.Faults.Add(new SelectionFault(SelectionStage.Read, name, Describe(e)));
            return;
        }

        if (target is null)
        {
            read.Faults.Add(new SelectionFault(SelectionStage.Read, name, NoObject));
            return;
        }

        // The mark is read only once the object is known, so a pick whose object could not be read
        // never records a fault about its mark as well.
        read.Picked.Add(new Picked(new Pick(target, MarkOf(selMgr, index, name, read)), name, null));
    }

    private static string NameOf(ISelectionMgr selMgr, int index)
    {
        try
        {
            // The raw type number is cast to swSelectType_e so the report shows the enum name; an
            // undefined number prints as its digits.
            return $"item {index} ({(swSelectType_e)selMgr.GetSelectedObjectType3(index, -1)})";
        }
        catch (Exception e)
        {
            // A type that cannot be read only weakens the name, so the pick itself is still read.
            return $"item {index} (its type could not be read: {Describe(e)})";
        }
    }

    private static string Describe(Exception ex) => ex.GetType().Name + ": " + ex.Message;

    /// <summary>Runs *read* with this selection put back afterward - and the faults, if any.</summary>
    /// <typeparam name="T">The value *read* produces, handed back to the caller.</typeparam>
    /// <remarks>
    /// For code that has to perturb the selection to do its job but owes it back untouched. A
    /// selection the read did not change is not written again.
    /// </remarks>
    public static T Around<T>(IModelDoc2? doc, Func<T> read, Action<SelectionFault> report)
    {
        ArgumentNullException.ThrowIfNull(read);

        var snapshot = Capture(doc, report);
        try
        {
            // Whatever read throws still passes through the put-back before the exception reaches
            // the caller.
            return read();
        }
        finally
        {
            snapshot.PutBackIfChanged();
        }
    }

    /// <summary>
    /// Restores the selection, *only* if it has changed since it was captured.
    /// </summary>
    public void PutBackIfChanged()
    {
        // An empty capture never restores, so a selection the engineer had cleared is not cleared
        // again.
        if (_doc is null || _picked.Count == 0)
        {
            return;
        }

        // An unchanged selection restores nothing, so it cannot clobber a click made after the
        // read returned.
        if (Read(_doc, Unnamed).Picked.Select(static picked => picked.Pick)
            .SequenceEqual(_picked.Select(static picked => picked.Pick)))
        {
            return;
        }

        Restore();
    }

    /// <summary>
    /// Restores the selection only if it has been emptied since it was captured; a selection that
    /// still holds anything is left as it is.
    /// </summary>
    public void PutBackIfCleared()
    {
        if (_doc is null || _picked.Count == 0)
        {
            return;
        }

        // Any pick still selected, even one the engineer did not make, counts as not cleared and
        // leaves the selection alone.
        if (Read(_doc, Unnamed).Picked.Count == 0)
        {
            Restore();
        }
    }

    public void Restore()
    {
        // Restore can be called directly, and it then writes the selection whether or not it has
        // changed.
        if (_doc is null || _picked.Count == 0)
        {
            return;
        }

        // Null means the loss has already been reported for every pick, so there is nothing more
        // to do.
        var selMgr = Cleared(_doc);
        if (selMgr is null)
        {
            return;
        }

        // Every pick that could not be put back is reported, so the following insert does not
        // run on a selection silently short of what the engineer picked.
        foreach (var picked in _picked)
        {
            // Put back the re-found object, not the pick: after a rebuild the pick may still name
            // an object from the last build.
            if (!TryPutBack(selMgr, Refound(_doc, picked), picked.Pick.Mark, out var failure))
            {
                _report(new SelectionFault(SelectionStage.PutBack, picked.Name, failure));
            }
        }
    }
}
