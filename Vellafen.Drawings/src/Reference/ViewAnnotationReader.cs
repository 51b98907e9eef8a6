/*
 * Gathers the annotations of one drawing view through the SolidWorks interop API into a
 * DrawingStructure, one family at a time. Read first probes the view's count for each family and
 * notes the sizes of seven result lists. It then runs each family reader, compares how many items
 * each family gained against its count, and marks short families incomplete. Every family is
 * gathered through Collect, and each item is read in its own try block, so one failing annotation
 * or getter costs only its own values. Failures become diagnostics and IncompleteReads entries
 * rather than exceptions. Text styles, centre marks and hatches are folded into counted
 * observations that build up across calls on the same result.
 */
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using Vellafen.FeatureEngine.Base;
using SolidWorks.Interop.sldworks;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using swconst = SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Reference;

/// <summary>
/// Reads the drawing's annotations out of one view: the geometric tolerances,
/// the datum tags, targets and origins, the surface-finish and weld symbols,
/// the centre lines and marks, the hatches and the drafting symbols.
/// </summary>
/// <remarks>
/// A failed optional read leaves its member unset rather than asserting the
/// platform default.
/// </remarks>
internal static class ViewAnnotationReader
{
    /// <summary>
    /// The most frames kept for one geometric tolerance, and the frame count assumed when
    /// GetFrameCount throws.
    /// </summary>
    private const int MaxFrames = 8;
    /// <summary>
    /// Index zero, used both as the leader index for leader points and as the index passed to
    /// GetTextFormat.
    /// </summary>
    private const int FirstLeader = 0;
    /// <summary>
    /// One full point of <c>IAnnotation.GetLeaderPointsAtIndex</c>
    /// (x, y, z — only x and y are kept).
    /// </summary>
    private const int PointValues = 3;
    /// <summary>
    /// The most text slots an indexed text read asks for; a larger count is
    /// not read.
    /// </summary>
    private const int MaxTextSlots = 16;
    /// <summary>
    /// The most pieces a datum target's reference label is read in.
    /// </summary>
    private const int MaxLabelParts = 3;
    /// <summary>
    /// Symbol text longer than this is cut to its first 120 characters in AddSymbol.
    /// </summary>
    private const int MaxSymbolTextChars = 120;

    /// <summary>
    /// Reads every annotation family of the view into <paramref name="result"/>.
    /// Where <paramref name="counts"/> is given, the view's family counts are
    /// recorded into it and a family read short of its count is marked incomplete.
    /// </summary>
    public static void Read(
        IView view, string ownerView, DrawingStructure result,
        IDictionary<string, int>? counts, AttachmentResolver? attachments = null)
    {
        // Counts are probed before any family is read; a family whose count read throws is already
        // marked incomplete here.
        ReadCounts(view, ownerView, result, counts);
        // The sizes are taken before reading because result may already hold items from other
        // views, so reconciliation compares what this view added, not the totals. Taken after the
        // readers, every gain would be zero.
        var before = FamilySizes(result);
        ReadGeometricTolerances(view, ownerView, result, attachments);
        ReadDatumTags(view, ownerView, result, attachments);
        ReadDatumTargets(view, ownerView, result);
        ReadDatumOrigins(view, ownerView, result);
        ReadSurfaceFinishes(view, ownerView, result, attachments);
        ReadWeldSymbols(view, ownerView, result, attachments);
        ReadCenterLines(view, ownerView, result, attachments);
        ReadCenterMarks(view, ownerView, result);
        ReadHatches(view, ownerView, result);
        ReadSymbols(view, ownerView, result);
        // Only the seven families in FamilySizes are compared; counts stored for the other
        // families are recorded but not checked against what was read.
        ReconcileAgainstCounts(result, ownerView, counts, before);
    }

    /// <summary>
    /// Reads only the centre marks, the hatches and the carried drafting
    /// symbols of the view into a fresh structure.
    /// </summary>
    public static DrawingStructure Carried(IView view, string ownerView)
    {
        // No counts are probed and no attachments are resolved here, so a short walk shows only
        // through the diagnostics that Collect records.
        var result = new DrawingStructure();
        ReadCenterMarks(view, ownerView, result);
        ReadHatches(view, ownerView, result);
        // This is the same reader that ReadSymbols ends with, so the cosmetic threads and dowels
        // read here match those in a full Read.
        ReadCarriedSymbols(view, ownerView, result);
        return result;
    }

    /// <summary>
    /// The keys match the family names used by ReadCounts and Collect; a key spelled differently
    /// would never find its count, and that family would go unchecked.
    /// </summary>
    private static Dictionary<string, int> FamilySizes(DrawingStructure result) => new()
    {
        ["Gtol"] = result.GeometricTolerances.Count,
        ["DatumTag"] = result.DatumTags.Count,
        ["DatumTarget"] = result.DatumTargets.Count,
        ["DatumOrigin"] = result.DatumOrigins.Count,
        ["SFSymbol"] = result.SurfaceFinishes.Count,
        ["WeldSymbol"] = result.WeldSymbols.Count,
        ["CenterLine"] = result.CenterLines.Count,
    };

    /// <summary>
    /// Marks a family incomplete when fewer items were read back from the view
    /// than SolidWorks counted for it. A family without a recorded count is
    /// not checked.
    /// </summary>
    private static void ReconcileAgainstCounts(
        DrawingStructure result, string ownerView, IDictionary<string, int>? counts,
        IReadOnlyDictionary<string, int> before)
    {
        // Without counts there is nothing to compare against, so no family is marked.
        if (counts == null)
        {
            return;
        }
        var after = FamilySizes(result);
        foreach (var (family, seen) in before)
        {
            // ReadCounts stores only nonzero counts, so a family counted as zero, or one whose
            // count read threw, is skipped here.
            if (!counts.TryGetValue(family, out var expected))
            {
                continue;
            }
            // For example, with 2 tolerances present from an earlier view, a count of 3 and 4
            // after reading, gained is 2, which is below 3 and marks Gtol incomplete.
            var gained = after[family] - seen;
            // Reading more items than the count is not flagged; only a shortfall is.
            if (gained < expected)
            {
                RecordIncomplete(result, ownerView, family,
                    $"SolidWorks counted {expected} but only {gained} could be read back");
            }
        }
    }

    /// <summary>
    /// Blank or whitespace-only text becomes null and other text is trimmed, so "  A1 " becomes
    /// "A1"; every text read in this class passes through it.
    /// </summary>
    internal static string? NullIfEmpty(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Records the type face, character height and bold flag of the
    /// annotation's text format under <paramref name="kind"/>.
    /// </summary>
    internal static void AccumulateTextStyle(
        DrawingStructure result, string kind, IAnnotation? ann)
    {
        // An annotation that could not be fetched adds nothing to the typography sample and marks
        // nothing incomplete.
        if (ann == null)
        {
            return;
        }
        try
        {
            // A reply that is not an ITextFormat, including null, records nothing and marks
            // nothing.
            if (ann.GetTextFormat(FirstLeader) is not ITextFormat text)
            {
                return;
            }
            // Height and bold are each read in their own try block, so one failing read still
            // leaves the type face and the other value to be recorded.
            var typeFace = NullIfEmpty(text.TypeFaceName);
            double? heightMm = null;
            try
            {
                // The height comes back in metres and is stored in millimetres, rounded to two
                // places by StyleHeightMm.
                heightMm = StyleHeightMm(UnitConvert.MetersToMm(text.CharHeight));
            }
            catch (Exception thrown)
            {
                // A read that throws is recorded, not taken as zero
                MarkTextStyleUnread(result, kind, "CharHeight threw " + thrown.GetType().Name);
            }
            // Bold stays null when its read throws; it is not part of the match in
            // RecordTextStyle.
            bool? bold = null;
            try
            {
                bold = text.Bold;
            }
            catch (Exception thrown)
            {
                MarkTextStyleUnread(result, kind, "Bold threw " + thrown.GetType().Name);
            }
            RecordTextStyle(result, kind, typeFace, heightMm, bold);
        }
        catch (Exception threw)
        {
            // A throw from GetTextFormat or TypeFaceName lands here, and nothing is recorded for
            // this annotation.
            MarkTextStyleUnread(result, kind, "the text format read threw " + threw.GetType().Name);
        }
    }

    /// <summary>
    /// A character height of zero or less is no height; others are rounded to
    /// two decimals.
    /// </summary>
    internal static double? StyleHeightMm(double? millimetres) =>
        millimetres is > 0 ? Math.Round(millimetres.Value, 2) : null;

    /// <summary>
    /// Tallies one text style under its kind, merging it into an existing entry that has the same
    /// kind, type face and height.
    /// </summary>
    internal static void RecordTextStyle(
        DrawingStructure result, string kind, string? typeFace, double? heightMm,
        bool? bold, int seen = 1)
    {
        // A style with neither a type face nor a height has nothing to match on, so it is dropped
        // even when bold was read.
        if (typeFace == null && heightMm == null)
        {
            return;
        }
        // Kind and type face compare case-blind and height compares exactly; bold is not compared,
        // so the first entry's bold flag stands for later matches. For example, two tolerances in
        // Arial at 3.5 mm give one entry with Count 2.
        var existing = result.TextStyles.FirstOrDefault(s =>
            string.Equals(s.Kind, kind, StringComparison.OrdinalIgnoreCase)
            && string.Equals(s.TypeFace, typeFace, StringComparison.OrdinalIgnoreCase)
            && s.HeightMm == heightMm);
        if (existing != null)
        {
            // A caller can pass seen to add several observations at once; the default of 1 counts
            // one annotation.
            existing.Count += seen;
            return;
        }
        result.TextStyles.Add(new TextStyleObservation
        {
            Kind = kind,
            TypeFace = typeFace,
            HeightMm = heightMm,
            Bold = bold,
            Count = seen,
        });
    }

    /// <summary>
    /// Records that a text style read failed, so the typography sample is
    /// marked incomplete.
    /// </summary>
    internal static void MarkTextStyleUnread(
        DrawingStructure result, string kind, string cause)
    {
        // Every failure adds its own diagnostic line, while the TextStyle entry in IncompleteReads
        // is added only once.
        result.Diagnostics.Add(
            kind + " text style: " + cause + " — the typography sample is a floor, not a total");
        if (!result.IncompleteReads.Contains("TextStyle", StringComparer.OrdinalIgnoreCase))
        {
            result.IncompleteReads.Add("TextStyle");
        }
    }

    /// <summary>
    /// Fills counts with the view's count per family, under the same family names the readers use.
    /// </summary>
    private static void ReadCounts(
        IView view, string ownerView, DrawingStructure result, IDictionary<string, int>? counts)
    {
        if (counts == null)
        {
            return;
        }
        // Each probe is independent: a count that throws would otherwise take
        // down the families after it
        void Read(string family, Func<int> count)
        {
            try
            {
                var value = count();
                // A zero count is not stored, so that family is left out of reconciliation
                // entirely.
                if (value != 0)
                {
                    // An existing entry for the family is overwritten, not added to.
                    counts[family] = value;
                }
            }
            catch (Exception threw)
            {
                // A count that fails is not zero
                RecordIncomplete(result, ownerView, family, "the count read threw " + threw.GetType().Name);
            }
        }
        Read("Gtol", () => view.GetGTolCount());
        Read("DatumTag", () => view.GetDatumTagCount());
        Read("DatumTarget", () => view.GetDatumTargetSymCount());
        Read("DatumOrigin", () => view.GetDatumOriginCount());
        Read("DatumPoint", () => view.GetDatumPointsCount());
        Read("SFSymbol", () => view.GetSFSymbolCount());
        Read("WeldSymbol", () => view.GetWeldSymbolCount());
        Read("WeldBead", () => view.GetWeldBeadCount());
        // GetCenterMarkCount2 also hands back a value through its ref argument; that value is
        // discarded and only the returned count is kept.
        Read("CenterMark", () => { var rotated = 0; return view.GetCenterMarkCount2(ref rotated); });
        Read("CenterLine", () => view.GetCenterLineCount());
        Read("FaceHatch", () => view.GetFaceHatchCount());
        // The out argument is discarded; only the returned value is stored as the SolidHatch
        // count.
        Read("SolidHatch", () => view.GetSolidHatchCount(out _));
        Read("RevisionCloud", () => view.GetRevisionCloudCount());
        Read("MultiJogLeader", () => view.GetMultiJogLeaderCount());
        Read("CosmeticThread", () => view.GetCThreadCount());
        Read("DowelSymbol", () => view.GetDowelSymbolCount());
    }

    private static void ReadGeometricTolerances(
        IView view, string ownerView, DrawingStructure result, AttachmentResolver? attachments)
    {
        // Collect marks Gtol incomplete for a failed or short walk before any item is read.
        var annotations = Collect<IGtol>(result, ownerView, "Gtol",
            array: () => view.GetGTols(),
            first: () => view.GetFirstGTOL(),
            next: g => g.GetNextGTOL());
        foreach (var gtol in annotations)
        {
            try
            {
                result.GeometricTolerances.Add(
                    ReadGtol(gtol, ownerView, result, attachments));
            }
            catch (Exception threw)
            {
                // A tolerance that throws is left out of the list, and ReconcileAgainstCounts then
                // sees it as a shortfall against the Gtol count.
                result.Diagnostics.Add($"view '{ownerView}' gtol: {threw.GetType().Name}");
            }
        }
    }

    /// <summary>
    /// Builds one GeometricToleranceInfo in which every optional getter runs in its own try, so a
    /// throw leaves only that member unset. The composed Text is built last, from the frames,
    /// prefix and suffix read before it.
    /// </summary>
    internal static GeometricToleranceInfo ReadGtol(
        IGtol gtol, string ownerView, DrawingStructure result, AttachmentResolver? attachments)
    {
        var info = new GeometricToleranceInfo { OwnerView = ownerView };

        int frames;
        try
        {
            frames = gtol.GetFrameCount();
        }
        catch (Exception threw)
        {
            // An unknown frame count is not an empty spec — scan to the cap
            RecordIncomplete(result, ownerView, "Gtol",
                $"GetFrameCount threw {threw.GetType().Name}, so its frames were scanned to the {MaxFrames}-frame cap");
            // Scanning to the cap still skips empty frames through the formatter check, so unused
            // indices add nothing.
            frames = MaxFrames;
        }
        // For a count of 2 this tries frames 1 and 2; only if neither gives a non-empty frame does
        // the next call try 0 and 1.
        AddFrames(gtol, info, ownerView, result, first: 1, last: frames);
        // Some builds number the frames from zero; cover both indexings and
        // keep whichever one had frames
        if (info.Frames.Count == 0 && frames > 0)
        {
            AddFrames(gtol, info, ownerView, result, first: 0, last: frames - 1);
        }

        try
        {
            // A throw leaves DatumIdentifier unset, and blank text becomes null.
            info.DatumIdentifier = NullIfEmpty(gtol.GetDatumIdentifier());
        }
        catch
        {
        }

        // Each text part is read on its own and is null when blank or when the getter throws.
        info.Prefix = GtolText(gtol, swconst.swGTolTextParts_e.swGTolTextPrefix);
        info.Suffix = GtolText(gtol, swconst.swGTolTextParts_e.swGTolTextSuffix);
        info.CalloutAbove = GtolText(gtol, swconst.swGTolTextParts_e.swGTolTextCalloutAbove);
        info.CalloutBelow = GtolText(gtol, swconst.swGTolTextParts_e.swGTolTextCalloutBelow);

        try
        {
            // Only a true answer is written; false and a throw both leave AllAround as the info
            // was created.
            if (gtol.GetAllAround())
            {
                info.AllAround = true;
            }
        }
        catch
        {
            // A frame without the modifier simply does not have it
        }
        try
        {
            if (gtol.GetAllAroundThisSide())
            {
                info.AllAroundThisSide = true;
            }
        }
        catch
        {
        }
        try
        {
            if (gtol.GetAllOverThisSide())
            {
                info.AllOverThisSide = true;
            }
        }
        catch
        {
        }

        info.BelowFrameText.AddRange(BelowFrameText(gtol));
        info.BetweenPoints = BetweenPoints(gtol);
        try
        {
            info.ProjectedToleranceZone = NullIfEmpty(gtol.GetPTZHeight());
        }
        catch
        {
            // Not every frame carries a projected tolerance zone
        }
        try { info.LeaderCount = gtol.GetLeaderCount(); } catch { }
        try { info.Attached = gtol.IsAttached(); } catch { }
        try
        {
            // Only x and y of the attach position are kept, and only when at least two values come
            // back.
            if (gtol.GetAttachPos() is double[] pos && pos.Length >= 2)
            {
                info.AttachPoint = new[] { pos[0], pos[1] };
            }
        }
        catch
        {
        }

        // The annotation is fetched once and shared by the position, leader tip, visibility,
        // attachment and text style reads. When it is null, each of these gives null or records
        // nothing.
        var ann = AnnotationOf(() => gtol.GetAnnotation());
        info.Position = PositionOf(ann);
        info.LeaderTipM = LeaderTipOf(ann);
        // A read that throws is no answer at all — not the platform's word for
        // shown — and stays unwritten
        info.Visible = VisibilityOf(ann);
        Attach(info, ann, attachments);
        AccumulateTextStyle(result, "gtol", ann);

        // The composed text of all frames in the model's order
        info.Text = GeometricToleranceFormatter.Compose(info.Frames, info.Prefix, info.Suffix);
        return info;
    }

    private static void AddFrames(
        IGtol gtol, GeometricToleranceInfo info, string ownerView,
        DrawingStructure result, int first, int last)
    {
        // The loop also stops once MaxFrames frames are kept, even when last is higher.
        for (var frame = first; frame <= last && info.Frames.Count < MaxFrames; frame++)
        {
            // The frame index is passed to the interop getters as a short.
            var built = ReadFrame(gtol, (short)frame, out var codes);
            if (GeometricToleranceFormatter.IsEmpty(built))
            {
                continue;
            }
            // A code list that does not start the way the formatter expects is reported, but the
            // frame is still kept; an empty code list is not checked.
            if (codes.Count > 0 && !GeometricToleranceFormatter.HasExpectedCodeLayout(codes))
            {
                result.Diagnostics.Add($"view '{ownerView}' gtol frame {frame}: symbol codes " +
                    $"[{string.Join(",", codes)}] are not swGtolGeomCharSymbol_e-first");
            }
            info.Frames.Add(built);
        }
    }

    private static GeometricToleranceFrame ReadFrame(IGtol gtol, short frame, out List<int> codes)
    {
        // The symbol codes, the symbol texts, the tolerance values and the
        // diameter flags of one frame; a failed read yields an empty list
        codes = Ints(Try(() => gtol.GetFrameSymbols(frame)));
        var texts = Strings(Try(() => gtol.GetFrameSymbols2(frame)));
        var values = Strings(Try(() => gtol.GetFrameValues(frame)));
        var flags = Bools(Try(() => gtol.GetFrameDiameterSymbols(frame)));
        // The four lists are meant to line up by index but may differ in length when a read
        // failed; BuildFrame receives them as they are.
        var built = GeometricToleranceFormatter.BuildFrame(codes, flags, values, texts);
        // ReSharper disable once EmptyGeneralCatchClause
        try { if (gtol.GetCompositeFrame2(frame)) built.Composite = true; } catch { }
        return built;
    }

    /// <summary>
    /// The part is passed as its int value; blank text and a throw both give null.
    /// </summary>
    private static string? GtolText(IGtol gtol, swconst.swGTolTextParts_e part) =>
        TryText(() => gtol.GetText((int)part));

    /// <summary>
    /// The text lines below the frame; empty when the line count cannot be read.
    /// </summary>
    private static List<string> BelowFrameText(IGtol gtol)
    {
        var lines = 0;
        try
        {
            lines = gtol.GetBelowFrameTextLineCount();
        }
        catch
        {
            return [];
        }
        // A line count outside 1..16 gives an empty list through IndexedTexts.
        return IndexedTexts(lines, i => TryText(() => gtol.GetBelowFrameTextAt(i)));
    }

    /// <summary>
    /// The two between-points labels joined as "A-B", or null when the frame
    /// has no between-two-points indicator or neither label could be read.
    /// </summary>
    private static string? BetweenPoints(IGtol gtol)
    {
        try
        {
            // A false answer and a failed read both mean there is no between-points text.
            if (!gtol.GetBetweenTwoPoints())
            {
                return null;
            }
        }
        catch
        {
            return null;
        }
        var first = TryText(() => gtol.GetBetweenTwoPointsText(0));
        var second = TryText(() => gtol.GetBetweenTwoPointsText(1));
        // Either label may be missing, which gives "A-" or "-B"; both labels give "A-B".
        return first == null && second == null ? null : $"{first}-{second}";
    }

    private static void ReadDatumTags(
        IView view, string ownerView, DrawingStructure result, AttachmentResolver? attachments)
    {
        var annotations = Collect<IDatumTag>(result, ownerView, "DatumTag",
            array: () => view.GetDatumTags(),
            first: () => view.GetFirstDatumTag(),
            next: tag => tag.GetNext());
        foreach (var tag in annotations)
        {
            try
            {
                result.DatumTags.Add(ReadDatumTag(tag, ownerView, result, attachments));
            }
            catch (Exception threw)
            {
                // A tag that throws is dropped, and reconciliation then counts it against the
                // DatumTag count.
                result.Diagnostics.Add($"view '{ownerView}' datum tag: {threw.GetType().Name}");
            }
        }
    }

    internal static DatumTagInfo ReadDatumTag(
        IDatumTag tag, string ownerView, DrawingStructure result, AttachmentResolver? attachments)
    {
        var info = new DatumTagInfo { OwnerView = ownerView };
        // A null label is stored as empty text, while a throw leaves Label unset.
        try { info.Label = tag.GetLabel() ?? ""; }
        catch { }
        // The raw style value is turned into a name of swDatumDisplayType_e by SwEnumNames.Of.
        try { info.DisplayStyle = SwEnumNames.Of<swconst.swDatumDisplayType_e>(tag.GetDisplayStyle()); }
        catch { }
        try { info.UsesDocumentDisplayStyle = tag.GetUseDocDisplayStyle(); }
        catch { }
        try { info.FilledTriangle = tag.FilledTriangle; }
        catch { }
        try { info.Shoulder = tag.Shoulder; }
        catch { }

        // As with tolerances, one annotation fetch feeds the position, leader tip, visibility,
        // attachment and style reads.
        var ann = AnnotationOf(() => tag.GetAnnotation());
        info.Position = PositionOf(ann);
        info.LeaderTipM = LeaderTipOf(ann);
        // A read that throws is no answer at all — not the platform's word for
        // shown — and stays unwritten
        info.Visible = VisibilityOf(ann);
        Attach(info, ann, attachments);
        AccumulateTextStyle(result, "datum_tag", ann);
        return info;
    }

    private static void ReadDatumTargets(IView view, string ownerView, DrawingStructure result)
    {
        var annotations = Collect<IDatumTargetSym>(result, ownerView, "DatumTarget",
            array: () => view.GetDatumTargetSyms(),
            first: () => view.GetFirstDatumTargetSym(),
            next: t => t.GetNext());
        foreach (var item in annotations)
        {
            try
            {
                // The label is read in up to three pieces from index zero, falling back to indices
                // one to three. The non-blank pieces are joined with no separator, so "A" and "1"
                // give "A1".
                var info = new DatumTargetInfo
                {
                    OwnerView = ownerView,
                    Label = string.Concat(IndexedTexts(
                        MaxLabelParts, i => TryText(() => item.GetDatumReferenceLabel(i)))),
                };
                try
                {
                    info.TargetShape = SwEnumNames.Except(
                        item.GetTargetShape(), swconst.swDatumTargetAreaShape_e.swDatumTargetAreaNone);
                }
                catch { }
                // Two size slots are read, and each non-blank one is kept in the order read;
                // indices 1 and 2 are tried only when both slot 0 and slot 1 are blank.
                info.TargetAreaSize.AddRange(IndexedTexts(
                    2, i => TryText(() => item.GetTargetAreaSize(i))));
                try { info.ShowsSymbol = item.GetDisplaySymbol(); }
                catch { }
                try { info.ShowsTargetArea = item.GetDisplayTargetArea(); }
                catch { }
                // Only the position is taken from the annotation; datum targets record no leader
                // tip, visibility or attachment.
                var ann = AnnotationOf(() => item.GetAnnotation());
                info.Position = PositionOf(ann);
                // The style is tallied under "datum_tag", so datum targets and datum tags share
                // one text-style bucket.
                AccumulateTextStyle(result, "datum_tag", ann);
                result.DatumTargets.Add(info);
            }
            catch (Exception threw)
            {
                // A target that throws is dropped, and reconciliation then counts it against the
                // DatumTarget count.
                result.Diagnostics.Add($"view '{ownerView}' datum target: {threw.GetType().Name}");
            }
        }
    }

    /// <summary>
    /// A datum origin is its two axis labels and its position on the sheet.
    /// </summary>
    private static void ReadDatumOrigins(IView view, string ownerView, DrawingStructure result)
    {
        var annotations = Collect<IDatumOrigin>(result, ownerView, "DatumOrigin",
            array: () => view.GetDatumOrigins(),
            first: () => view.GetFirstDatumOrigin(),
            next: o => o.GetNext());
        foreach (var item in annotations)
        {
            try
            {
                // Each label is read on its own, and a blank label is stored as null.
                var info = new DatumOriginInfo { OwnerView = ownerView };
                try { info.XLabel = NullIfEmpty(item.XLabel); } catch { }
                try { info.YLabel = NullIfEmpty(item.YLabel); } catch { }
                // The annotation is fetched here only for its x and y position.
                info.Position = PositionOf(AnnotationOf(() => item.GetAnnotation()));
                result.DatumOrigins.Add(info);
            }
            catch (Exception threw)
            {
                result.Diagnostics.Add($"view '{ownerView}' datum origin: {threw.GetType().Name}");
            }
        }
    }

    private static void ReadSurfaceFinishes(
        IView view, string ownerView, DrawingStructure result, AttachmentResolver? attachments)
    {
        var annotations = Collect<ISFSymbol>(result, ownerView, "SFSymbol",
            array: () => view.GetSFSymbols(),
            first: () => view.GetFirstSFSymbol(),
            next: s => s.GetNext());
        foreach (var item in annotations)
        {
            try
            {
                result.SurfaceFinishes.Add(ReadSurfaceFinish(item, ownerView, result, attachments));
            }
            catch (Exception threw)
            {
                result.Diagnostics.Add($"view '{ownerView}' surface finish: {threw.GetType().Name}");
            }
        }
    }

    internal static SurfaceFinishInfo ReadSurfaceFinish(
        ISFSymbol symbol, string ownerView, DrawingStructure result, AttachmentResolver? attachments)
    {
        // Built like a tolerance: each getter is guarded on its own, so a throw leaves just that
        // member unset.
        var info = new SurfaceFinishInfo { OwnerView = ownerView };
        try { info.Symbol = SwEnumNames.Of<swconst.swSFSymType_e>(symbol.GetSymbol()); }
        catch { }
        try
        {
            // Only a true answer is written; false and a throw both leave AllAround untouched.
            if (symbol.GetSymbolAllAround())
            {
                info.AllAround = true;
            }
        }
        catch { }
        try
        {
            info.LayDirection = SwEnumNames.Except(
                symbol.GetDirectionOfLay(), swconst.swSFLaySym_e.swSFNone);
        }
        catch { }
        try
        {
            info.Orientation = SwEnumNames.Of<swconst.swSurfaceFinishSymbolOrientation_e>(symbol.Orientation);
        }
        catch { }
        // Every member of the text-part enum is tried; parts that are blank or throw are simply
        // absent from Texts.
        foreach (swconst.swSurfaceFinishSymbolText_e part in
                 Enum.GetValues(typeof(swconst.swSurfaceFinishSymbolText_e)))
        {
            var text = TryText(() => symbol.GetText((int)part));
            if (text != null)
            {
                // Texts is keyed by SurfaceFinishTexts.Key of the part, not by the enum member's
                // name.
                info.Texts[SurfaceFinishTexts.Key(part)] = text;
            }
        }
        try { info.LeaderCount = symbol.GetLeaderCount(); } catch { }

        var ann = AnnotationOf(() => symbol.GetAnnotation());
        info.Position = PositionOf(ann);
        info.LeaderTipM = LeaderTipOf(ann);
        // VisibilityOf gives null both for a missing annotation and for a Visible read that
        // throws.
        info.Visible = VisibilityOf(ann);
        Attach(info, ann, attachments);
        AccumulateTextStyle(result, "surface_finish", ann);
        return info;
    }

    private static void ReadWeldSymbols(
        IView view, string ownerView, DrawingStructure result, AttachmentResolver? attachments)
    {
        var annotations = Collect<IWeldSymbol>(result, ownerView, "WeldSymbol",
            array: () => view.GetWeldSymbols(),
            first: () => view.GetFirstWeldSymbol(),
            next: w => w.GetNext());
        foreach (var item in annotations)
        {
            try
            {
                var info = new WeldSymbolInfo { OwnerView = ownerView };
                // Every member of swWeldSymbolTextTypes_e is tried. Only non-blank texts are kept,
                // keyed by the token that SwEnumNames.Token derives with "swWeld" as its second
                // argument.
                foreach (swconst.swWeldSymbolTextTypes_e part in
                         Enum.GetValues(typeof(swconst.swWeldSymbolTextTypes_e)))
                {
                    var text = TryText(() => item.GetText((int)part));
                    if (text != null)
                    {
                        info.Texts[SwEnumNames.Token<swconst.swWeldSymbolTextTypes_e>((int)part, "swWeld")] = text;
                    }
                }
                try
                {
                    // The argument picks the side: the answer for true is stored as ContourAbove,
                    // and the answer for false as ContourBelow.
                    info.ContourAbove = SwEnumNames.Except(
                        item.GetContour(true), swconst.swWeldSymbolContourTypes_e.swWeldContourNone);
                }
                catch { }
                try
                {
                    info.ContourBelow = SwEnumNames.Except(
                        item.GetContour(false), swconst.swWeldSymbolContourTypes_e.swWeldContourNone);
                }
                catch { }
                try
                {
                    info.FieldWeld = SwEnumNames.Except(
                        item.GetFieldWeld(), swconst.swWeldSymbolField_e.swFieldWeldNone);
                }
                catch { }
                try
                {
                    info.Symmetric = SwEnumNames.Of<swconst.swWeldSymbolSymmetric_e>(item.GetSymmetric());
                }
                catch { }
                try
                {
                    // Only a true answer is written, as with Staggered below.
                    if (item.GetPeripheral())
                    {
                        info.Peripheral = true;
                    }
                }
                catch { }
                try
                {
                    if (item.GetStagger())
                    {
                        info.Staggered = true;
                    }
                }
                catch { }

                var ann = AnnotationOf(() => item.GetAnnotation());
                info.Position = PositionOf(ann);
                info.LeaderTipM = LeaderTipOf(ann);
                // Without an annotation, visibility and multi-jog leaders stay unset.
                if (ann != null)
                {
                    // Visibility goes through ComRead, so a Visible read that throws stays inside
                    // that wrapper instead of dropping the whole weld symbol.
                    info.Visible = Visibility(ann).Value;
                    var readJogs = MultiJogLeaderGeometry.Of(ann);
                    // The leaders value is stored even when its read failed; the failure is also
                    // added as a diagnostic with its description.
                    info.MultiJogLeaders = readJogs.Value;
                    if (!readJogs.HasValue)
                    {
                        result.Diagnostics.Add(
                            $"view '{ownerView}' weld symbol multi-jog leaders: {readJogs.Describe()}");
                    }
                }
                Attach(info, ann, attachments);
                AccumulateTextStyle(result, "weld_symbol", ann);
                result.WeldSymbols.Add(info);
            }
            catch (Exception threw)
            {
                // A weld symbol that throws is dropped, and reconciliation then counts it against
                // the WeldSymbol count.
                result.Diagnostics.Add($"view '{ownerView}' weld symbol: {threw.GetType().Name}");
            }
        }
    }

    private static void ReadCenterLines(
        IView view, string ownerView, DrawingStructure result, AttachmentResolver? attachments)
    {
        var lines = Collect<ICenterLine>(result, ownerView, "CenterLine",
            array: () => view.GetCenterLines(),
            first: () => view.GetFirstCenterLine(),
            next: l => l.GetNext());
        foreach (var line in lines)
        {
            try
            {
                // The annotation is fetched first because the name, visibility, drawn line and
                // attachment all come from it; a null annotation leaves the name null.
                var ann = AnnotationOf(() => line.GetAnnotation());
                var info = new CenterLineInfo
                {
                    OwnerView = ownerView,
                    Name = TryText(() => ann?.GetName()),
                };
                // A read that throws is no answer at all — not the platform's
                // word for shown — and stays unwritten
                info.Visible = ann == null ? null : Visibility(ann).Value;
                if (ann != null)
                {
                    // The line as drawn: both ends on the sheet
                    var read = CenterLineGeometry.Drawn(ann);
                    // LineM takes the ends of the drawn line, or null when the read failed; in
                    // that case a diagnostic naming the line is added.
                    info.LineM = read.Value?.Ends;
                    if (!read.HasValue)
                    {
                        result.Diagnostics.Add(
                            $"view '{ownerView}' centre line {info.Name}: {read.Describe()}");
                    }
                }
                Attach(info, ann, attachments);
                // Centre lines record no position and no text style; their geometry is the drawn
                // line alone.
                result.CenterLines.Add(info);
            }
            catch (Exception threw)
            {
                result.Diagnostics.Add($"view '{ownerView}' centre line: {threw.GetType().Name}");
            }
        }
    }

    /// <summary>
    /// The annotation's visibility in the drawing reads' vocabulary; a read
    /// that throws leaves <c>HasValue</c> false.
    /// </summary>
    internal static ComRead<string> Visibility(IAnnotation ann) =>
        ComRead.Attempt("IAnnotation.Visible", () => DrawingReadVocabulary.AnnotationVisibility(ann.Visible));

    /// <summary>
    /// No annotation and a failed read both give null here.
    /// </summary>
    private static string? VisibilityOf(IAnnotation? ann) =>
        ann == null ? null : Visibility(ann).Value;

    private static void ReadCenterMarks(IView view, string ownerView, DrawingStructure result)
    {
        var annotations = Collect<ICenterMark>(result, ownerView, "CenterMark",
            array: () => view.GetCenterMarks(),
            first: () => view.GetFirstCenterMark(),
            next: m => m.GetNext());
        foreach (var item in annotations)
        {
            try
            {
                // Every mark starts as its own observation with a count of one before it is folded
                // into the list.
                var observation = new CenterMarkStyleObservation
                {
                    OwnerView = ownerView,
                    Count = 1,
                };
                try
                {
                    observation.Style = SwEnumNames.Of<swconst.swCenterMarkStyle_e>(item.Style);
                }
                catch { }
                // Size and gap are stored in millimetres rounded to three decimals, and those
                // rounded numbers are what CenterMarkKey compares.
                try { observation.SizeMm = Round(UnitConvert.MetersToMm(item.Size)); }
                catch { }
                try { observation.GapMm = Round(UnitConvert.MetersToMm(item.Gap)); }
                catch { }
                try { observation.ShowLines = item.ShowLines; }
                catch { }
                try { observation.CenterLineFont = item.CenterLineFont; }
                catch { }
                try
                {
                    observation.ConnectionLines = SwEnumNames.Of<swconst.swCenterMarkConnectionLine_e>(item.ConnectionLines);
                }
                catch { }
                try { observation.UsesDocumentDisplay = item.UseDocDisplaySettings; }
                catch { }

                // Identical marks collapse into one observation with a count
                Accumulate(result.CenterMarkStyles, observation,
                    o => CenterMarkKey(o), o => o.Count++);
            }
            catch (Exception threw)
            {
                // A mark that throws before being folded in is not counted anywhere.
                result.Diagnostics.Add($"view '{ownerView}' center mark: {threw.GetType().Name}");
            }
        }
    }

    private static void ReadHatches(IView view, string ownerView, DrawingStructure result)
    {
        // Face hatches are read from the view's array only; there is no
        // first/next walk for them
        var hatches = Collect<IFaceHatch>(result, ownerView, "FaceHatch",
            array: () => view.GetFaceHatches(),
            first: () => null,
            next: h => null);
        foreach (var hatch in hatches)
        {
            try
            {
                // Every hatch starts as an observation with a count of one, like a centre mark.
                var observation = new HatchStyleObservation
                {
                    OwnerView = ownerView,
                    Count = 1,
                };
                // Each field is read on its own, so one failing getter does
                // not cost the others their values
                try { observation.Pattern = NullIfEmpty(hatch.Pattern); }
                catch { }
                try
                {
                    // A zero scale is treated as no scale and is left null.
                    if (hatch.Scale != 0)
                    {
                        observation.Scale = Round(hatch.Scale);
                    }
                }
                catch { }
                // For example, Scale 0 with Scale2 1.5 stores 1.5, while Scale 2 keeps 2 whatever
                // Scale2 is; a Scale read that throws also lets Scale2 decide.
                try
                {
                    // Without a first scale the second one is taken
                    if (observation.Scale == null && hatch.Scale2 != 0)
                    {
                        observation.Scale = Round(hatch.Scale2);
                    }
                }
                catch { }
                // The angle comes back in radians and is stored in degrees to three decimals, so a
                // quarter turn stores 90.
                try { observation.AngleDegrees = Round(UnitConvert.RadiansToDegrees(hatch.Angle)); }
                catch { }
                try { observation.SolidFill = hatch.SolidFill; }
                catch { }
                try { observation.UsesMaterialHatch = hatch.UseMaterialHatch; }
                catch { }
                try { observation.Layer = NullIfEmpty(hatch.Layer); }
                catch { }
                // Identical hatches in one view fold into a single observation whose count grows,
                // keyed by HatchKey.
                Accumulate(result.HatchStyles, observation,
                    o => HatchKey(o), o => o.Count++);
            }
            catch (Exception threw)
            {
                result.Diagnostics.Add($"view '{ownerView}' face hatch: {threw.GetType().Name}");
            }
        }
    }

    /// <summary>
    /// Reads the remaining symbol families into the shared Symbols list, each as a kind tag with an
    /// optional name, text and position. Blocks and custom symbols have no count probe in
    /// ReadCounts, so only their walks can mark them incomplete.
    /// </summary>
    private static void ReadSymbols(IView view, string ownerView, DrawingStructure result)
    {
        // Blocks — the definition gives the name
        foreach (var block in Collect<IBlockInstance>(result, ownerView, "Block",
                     array: () => null,
                     first: () => view.GetFirstBlockInstance(),
                     next: b => b.GetNext()))
        {
            // The block's name comes from its definition; a failed or blank read stores no name.
            AddSymbol(result, ownerView, "block", BlockName(block), null,
                AnnotationOf(() => block.GetAnnotation()));
        }
        // Custom symbols — walked from the first one only
        foreach (var symbol in Collect<ICustomSymbol>(result, ownerView, "CustomSymbol",
                     array: () => null,
                     first: () => view.GetFirstCustomSymbol(),
                     next: s => s.GetNext()))
        {
            // Custom symbols keep their text lines joined into Text and have no name.
            AddSymbol(result, ownerView, "custom_symbol", null, CustomSymbolText(symbol), AnnotationOf(() => symbol.GetAnnotation()));
        }
        // Revision clouds — the shape is kept as the name
        foreach (var cloud in Collect<IRevisionCloud>(result, ownerView, "RevisionCloud",
                     array: () => view.GetRevisionClouds(),
                     first: () => view.GetFirstRevisionCloud(),
                     next: c => c.GetNext()))
        {
            // The cloud's shape name is stored in Name, not Text.
            AddSymbol(result, ownerView, "revision_cloud", CloudShape(cloud), null, AnnotationOf(() => cloud.GetAnnotation()));
        }
        // Multi-jog leaders
        foreach (var leader in Collect<IMultiJogLeader>(result, ownerView, "MultiJogLeader",
                     array: () => view.GetMultiJogLeaders(),
                     first: () => view.GetFirstMultiJogLeader(),
                     next: l => l.GetNext()))
        {
            // Multi-jog leaders keep only their kind and position.
            AddSymbol(result, ownerView, "multi_jog_leader", null, null, AnnotationOf(() => leader.GetAnnotation()));
        }
        // Threads and dowels go through the same reader that Carried uses.
        ReadCarriedSymbols(view, ownerView, result);
        // The view's centre-of-mass symbol is only probed for presence
        if (Try(() => view.GetFirstCenterOfMass()) != null)
        {
            // No annotation is passed, so this entry's Position is null.
            AddSymbol(result, ownerView, "center_of_mass", null, null, null);
        }
    }

    /// <summary>
    /// The cosmetic threads, with their callout text, and the dowel symbols
    /// of the view.
    /// </summary>
    private static void ReadCarriedSymbols(IView view, string ownerView, DrawingStructure result)
    {
        foreach (var thread in Collect<ICThread>(result, ownerView, "CosmeticThread",
                     array: () => view.GetCThreads(),
                     first: () => view.GetFirstCThread(),
                     next: t => t.GetNext()))
        {
            // The thread's text is the text of its callout note.
            AddSymbol(result, ownerView, "cosmetic_thread", null,
                ThreadCallout(thread), AnnotationOf(() => thread.GetAnnotation()));
        }
        foreach (var dowel in Collect<IDowelSymbol>(result, ownerView, "DowelSymbol",
                     array: () => view.GetDowelSymbols(),
                     first: () => view.GetFirstDowelSymbol(),
                     next: d => d.GetNext()))
        {
            // Dowel symbols keep only their kind and position.
            AddSymbol(result, ownerView, "dowel_symbol", null, null, AnnotationOf(() => dowel.GetAnnotation()));
        }
    }

    /// <summary>
    /// The attachment read, or nothing where no resolver was given — a caller
    /// that never asks keeps every member exactly as it was.
    /// </summary>
    private static void Attach(
        IAttachedSymbol symbol, IAnnotation? ann, AttachmentResolver? attachments)
    {
        // Returning here leaves Attachments and AttachmentStatus untouched; with a resolver, both
        // are overwritten from one call, even for a null annotation.
        if (attachments == null)
        {
            return;
        }
        (symbol.Attachments, symbol.AttachmentStatus) = attachments(ann);
    }

    private static void AddSymbol(
        DrawingStructure result, string ownerView, string kind, string? name, string? text, IAnnotation? ann)
    {
        // Text is trimmed first and then cut, so a 150-character callout keeps its first 120
        // characters, and blank text stays null.
        var trimmed = NullIfEmpty(text);
        result.Symbols.Add(new DrawingSymbolInfo
        {
            Kind = kind,
            OwnerView = ownerView,
            Name = NullIfEmpty(name),
            Text = trimmed?.Length > MaxSymbolTextChars ? trimmed[..MaxSymbolTextChars] : trimmed,
            Position = PositionOf(ann),
        });
    }

    /// <summary>
    /// The definition is cast to IBlockDefinition; a failed cast, a getter that throws or a blank
    /// name all give null.
    /// </summary>
    private static string? BlockName(IBlockInstance block)
    {
        try
        {
            return NullIfEmpty(((IBlockDefinition)block.Definition)?.Name);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The shape number is named through SwEnumNames.Of; a throw gives null.
    /// </summary>
    private static string? CloudShape(IRevisionCloud cloud)
    {
        try
        {
            return SwEnumNames.Of<swconst.swRevisionCloudShape_e>(cloud.Shape);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// For example, lines "M6" and "THRU" give "M6 THRU"; a count outside 1..16, a count read that
    /// throws, or all-blank lines give null.
    /// </summary>
    private static string? CustomSymbolText(ICustomSymbol symbol)
    {
        int count;
        try
        {
            count = symbol.GetTextCount();
        }
        catch
        {
            return null;
        }
        var lines = IndexedTexts(count, i => TryText(() => symbol.GetTextAtIndex(i)));
        return lines.Count == 0 ? null : string.Join(" ", lines);
    }

    /// <summary>
    /// The callout object is cast to INote and its text trimmed; a failed cast or getter gives
    /// null.
    /// </summary>
    private static string? ThreadCallout(ICThread thread)
    {
        try
        {
            return NullIfEmpty(((INote)thread.ThreadCallout)?.GetText());
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Every field is joined with "|", owner view first, so equal marks in different views stay
    /// separate. Num writes null as an empty slot and 0 as "0", so the two differ; true and false
    /// flags print as True and False, and null flags print as empty.
    /// </summary>
    private static string CenterMarkKey(CenterMarkStyleObservation o) => string.Join("|",
        o.OwnerView,
        o.Style,
        Num(o.SizeMm),
        Num(o.GapMm),
        o.ShowLines,
        o.CenterLineFont,
        o.ConnectionLines,
        o.UsesDocumentDisplay);

    /// <summary>
    /// Hatches use the same scheme: a pattern P with scale 1.5, angle 45, both flags false and no
    /// layer gives "View1|P|1.5|45|False|False|" for a view named View1.
    /// </summary>
    private static string HatchKey(HatchStyleObservation o) => string.Join("|",
        o.OwnerView,
        o.Pattern,
        Num(o.Scale),
        Num(o.AngleDegrees),
        o.SolidFill,
        o.UsesMaterialHatch,
        o.Layer);

    /// <summary>
    /// Folds a candidate into the first sibling it keys equal to, bumping
    /// that one's count; otherwise it is kept.
    /// </summary>
    private static void Accumulate<T>(
        List<T> sink, T candidate, Func<T, string> key, Action<T> increment) where T : class
    {
        // The candidate's key is built once, but each existing item's key is rebuilt on every
        // call, so the scan costs one key per item already in the list.
        var candidateKey = key(candidate);
        var existing = sink.FirstOrDefault(item =>
            string.Equals(key(item), candidateKey, StringComparison.Ordinal));
        if (existing != null)
        {
            // The candidate is discarded after its match is bumped; only the first of equal items
            // is ever kept.
            increment(existing);
        }
        else
        {
            sink.Add(candidate);
        }
    }

    /// <summary>
    /// <see cref="AnnotationFamilyWalk.Collect{T}"/> with its incompleteness
    /// turned into a named diagnostic that tells a reader what was collected
    /// is a floor, not a total.
    /// </summary>
    private static List<T> Collect<T>(
        DrawingStructure result, string ownerView, string family,
        Func<object?> array, Func<object?> first, Func<T, object?> next) where T : class
    {
        // Each cause the walk reports becomes a diagnostic and marks the family, and whatever
        // items the walk did gather are returned either way.
        var walk = AnnotationFamilyWalk.Collect(array, first, next);
        foreach (var cause in walk.Incomplete)
        {
            RecordIncomplete(result, ownerView, family, cause);
        }
        return walk.Items;
    }

    private static void RecordIncomplete(
        DrawingStructure result, string ownerView, string family, string cause)
    {
        // Every cause adds a diagnostic line, even for a family that is already marked.
        result.Diagnostics.Add($"view '{ownerView}' {family}: {cause} — what was collected is a floor, not a total");
        // Case-blind, so one family is not listed twice
        if (!result.IncompleteReads.Contains(family, StringComparer.OrdinalIgnoreCase))
        {
            result.IncompleteReads.Add(family);
        }
    }

    /// <summary>
    /// Reads <paramref name="count"/> indexed text slots from zero, keeping the
    /// non-blank ones; a count outside 1..<see cref="MaxTextSlots"/> reads nothing.
    /// </summary>
    private static List<string> IndexedTexts(int count, Func<int, string?> read)
    {
        var result = new List<string>();
        // For example, a count of 0 or of 17 reads nothing at all.
        if (count <= 0 || count > MaxTextSlots)
        {
            return result;
        }
        // With a count of 2 this reads slots 0 and 1; any non-blank result there is kept and skips
        // the second round.
        for (var i = 0; i < count; i++)
        {
            AddText(result, read(i));
        }
        // A round from zero that produced nothing is read again from one
        if (result.Count == 0)
        {
            // The second round reads slots 1 to count, so a count of 2 tries 1 and 2.
            for (var i = 1; i <= count; i++)
            {
                AddText(result, read(i));
            }
        }
        return result;
    }

    private static void AddText(List<string> sink, string? text)
    {
        // Blank text is dropped and kept text is trimmed.
        var clean = NullIfEmpty(text);
        if (clean != null)
        {
            sink.Add(clean);
        }
    }

    private static IAnnotation? AnnotationOf(Func<object?> read)
    {
        try
        {
            // A reply that is not an IAnnotation becomes null, the same as a throw.
            return read() as IAnnotation;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The last point of the annotation's first leader, as on sheet.</summary>
    private static double[]? LeaderTipOf(IAnnotation? ann)
    {
        try
        {
            if (ann == null || ann.GetLeaderCount() <= 0)
            {
                return null;
            }
            // Points come back as flat x, y, z triples, and the last triple is the tip: the values
            // x0, y0, z0, x1, y1, z1 give [x1, y1], and fewer than three values give null.
            return ann.GetLeaderPointsAtIndex(FirstLeader) is double[] points && points.Length >= PointValues
                ? [points[points.Length - 3], points[points.Length - 2]]
                : null;
        }
        catch
        {
            return null;
        }
    }

    private static double[]? PositionOf(IAnnotation? ann)
    {
        try
        {
            // Only x and y are kept; fewer than two values, or a null annotation, give null.
            return ann?.GetPosition() is double[] pos && pos.Length >= 2
                ? [pos[0], pos[1]]
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Null for a failed read.</summary>
    private static object? Try(Func<object?> read)
    {
        try
        {
            // A throw becomes null, so callers cannot tell a failed read from a null reply.
            return read();
        }
        catch
        {
            return null;
        }
    }

    private static string? TryText(Func<string?> read)
    {
        try
        {
            // Blank text and a throw both give null.
            return NullIfEmpty(read());
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Flattens an array reply of short, int or otherwise int-parsable
    /// elements into int codes; other elements are dropped.
    /// </summary>
    private static List<int> Ints(object? raw)
    {
        var result = new List<int>();
        if (raw is not Array items)
        {
            return result;
        }
        foreach (var item in items)
        {
            // For example, a short 5 and an int 7 give 5 and 7, and a long 9 converts through its
            // invariant string to 9. Elements like "x" or null are dropped, which shortens the
            // list.
            if (item is short s)
            {
                result.Add(s);
            }
            else if (item is int i)
            {
                result.Add(i);
            }
            else if (item != null && int.TryParse(
                         Convert.ToString(item, CultureInfo.InvariantCulture),
                         out var converted))
            {
                result.Add(converted);
            }
        }
        return result;
    }

    /// <summary>
    /// A string reply as a lone string or as an array whose non-string
    /// elements read as empty.
    /// </summary>
    private static List<string> Strings(object? raw)
    {
        var result = new List<string>();
        // A lone string becomes a one-element list; array elements that are not strings become "",
        // so the list keeps the array's length and order.
        if (raw is string single)
        {
            result.Add(single);
            return result;
        }
        if (raw is not Array items)
        {
            return result;
        }
        foreach (var item in items)
        {
            result.Add(item as string ?? "");
        }
        return result;
    }

    /// <summary>
    /// Flags index-parallel with their frame lines. A bare Boolean reply is
    /// treated as one frame's answer; any other element shape reads as false.
    /// </summary>
    private static List<bool> Bools(object? raw)
    {
        var result = new List<bool>();
        // For example, an array of true, short 0 and int 2 gives true, false, true; any other
        // element gives false, so positions stay aligned.
        if (raw is bool single)
        {
            result.Add(single);
            return result;
        }
        if (raw is not Array items)
        {
            return result;
        }
        foreach (var item in items)
        {
            if (item is bool flag)
            {
                result.Add(flag);
            }
            else if (item is short s)
            {
                result.Add(s != 0);
            }
            else if (item is int i)
            {
                result.Add(i != 0);
            }
            else
            {
                result.Add(false);
            }
        }
        return result;
    }

    /// <summary>
    /// Writes up to three decimals in the invariant culture with no trailing zeros: 2.5 gives
    /// "2.5", 0.12345 gives "0.123", and null gives "".
    /// </summary>
    private static string Num(double? value) =>
        value?.ToString("0.###", CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// Rounds to three decimals with Math.Round's default to-even midpoint rule; 1.23456 gives
    /// 1.235.
    /// </summary>
    private static double Round(double value) => Math.Round(value, 3);
}
