/*
 * Describes surface-finish symbols for the replica: how a reference finish is worded, which of its
 * parts the replica cannot write, and how it is inserted and turned on its view. Family bundles
 * these functions into a SymbolFamily. Draw inserts the finish through SurfaceFinishWriter,
 * gathers refused texts and any orientation mismatch as faults, and returns a DrawnSymbol whose
 * Prints reads the placed symbol back and words it with the same Prints used for the reference.
 */
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Reference;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Replica;

/// <summary>Replaces the reference's surface finishes.</summary>
internal static class ReplicaSurfaceFinishes
{
    const string WordSeparator = " ";
    const string AllAround = "all around";

    /// <summary>
    /// Named joins only the text values in ordinal key order, without the keys, symbol, lay or
    /// circle that Prints adds.
    /// </summary>
    public static readonly SymbolFamily<SurfaceFinishInfo> Family = new("surface finishes", "finish", "InsertSurfaceFinishSymbol3")
    {
        Prints = Prints,
        Named = finish =>
            string.Join(" ", finish.Texts.OrderBy(text => text.Key, StringComparer.Ordinal).Select(text => text.Value)),
        Unwritable = Unwritable,
        Draw = Draw,
        Position = finish => finish.Position,
        Tip = finish => finish.LeaderTipM,
        Leaders = finish => finish.LeaderCount,
    };

    /// <summary>The symbol, the lay, the texts in key order, then the all-around circle.</summary>
    public static string Prints(SurfaceFinishInfo finish)
    {
        // The lay is prepended before the symbol, so the symbol ends up first. For symbol "A", no
        // lay, texts {b: "2", a: "1"} and no circle, the parts are "A", "", "a 1", "b 2", "",
        // which print as "A a 1 b 2".
        var parts = finish.Texts.OrderBy(text => text.Key, StringComparer.Ordinal)
            .Select(text => text.Key + " " + text.Value)
            .Prepend(finish.LayDirection ?? "")
            .Prepend(finish.Symbol ?? "")
            .Append(finish.AllAround == true ? AllAround : "");
        // Empty parts are dropped so that a missing lay or circle leaves no doubled separator.
        return string.Join(WordSeparator, parts.Where(part => part.Length > 0));
    }

    static string? Unwritable(SurfaceFinishInfo finish)
    {
        var lost = new List<string>();
        // A symbol that names no swSFSymType_e value is reported; a null symbol is worded as
        // 'unread'.
        if (SwEnumNames.ValueOf<swSFSymType_e>(finish.Symbol) is null)
        {
            lost.Add($"the symbol '{finish.Symbol ?? "unread"}'");
        }

        // A missing lay is allowed; only a lay that names no swSFLaySym_e value is reported.
        if (finish.LayDirection is not null && SwEnumNames.ValueOf<swSFLaySym_e>(finish.LayDirection) is null)
        {
            lost.Add($"the lay '{finish.LayDirection}'");
        }

        if (finish.AllAround == true)
        {
            lost.Add("an all-around circle");
        }

        // Keys with no SurfaceFinishTexts part are reported, and Finish drops the same keys.
        lost.AddRange(finish.Texts.Keys
            .Where(key => SurfaceFinishTexts.Part(key) is null)
            .Select(key => $"the '{key}' text"));

        // Insertion needs at least an x and a y.
        if (finish.Position is not { Length: >= 2 })
        {
            lost.Add("no position to insert it at");
        }

        // Null means every recorded part can be written.
        return lost.Count == 0 ? null : $"it records {string.Join(", ", lost)}, which the replica does not write, so it is left out rather than printed otherwise";
    }

    static DrawnSymbol? Draw(ReplicaContext context, SurfaceFinishInfo reference)
    {
        // An empty position is passed when none was read; Unwritable already reports that case.
        SurfaceFinishWrite placement = SurfaceFinishWriter.Insert(context.Doc, Finish(reference), Leader(reference), reference.Position ?? []);
        // If no symbol was placed, there is nothing to orient or read back.
        if (placement.Symbol is not { } symbol)
        {
            return null;
        }

        var faults = placement.Refused.Select(part => $"SolidWorks refused its '{SurfaceFinishTexts.Key(part)}' text").ToList();
        if (Orient(symbol, reference) is { } error)
        {
            faults.Add(error);
        }

        // Prints is deferred, so the symbol is read back only when the wording is asked for.
        return new DrawnSymbol(
            ComRead.Attempt("ISFSymbol.GetAnnotation", () => symbol.GetAnnotation() as IAnnotation).Value,
            () => Prints(ViewAnnotationReader.ReadSurfaceFinish(symbol, reference.OwnerView, new DrawingStructure(), null)),
            faults);
    }

    /// <summary>
    /// A symbol or lay that matches no enum value falls back to the value 0.
    /// </summary>
    static Execution.SurfaceFinish Finish(SurfaceFinishInfo reference) => new(
        (swSFSymType_e)(SwEnumNames.ValueOf<swSFSymType_e>(reference.Symbol) ?? 0),
        (swSFLaySym_e)(SwEnumNames.ValueOf<swSFLaySym_e>(reference.LayDirection) ?? 0),
        reference.Texts
            .Select(text => (key: SurfaceFinishTexts.Part(text.Key), text.Value))
            .Where(text => text.key is not null)
            .ToDictionary(text => text.key!.Value, text => text.Value));

    /// <summary>
    /// A straight leader is drawn only when the tip is more than 1e-3 from the anchor. A tip at (0,
    /// 0) with the anchor at (0, 0.0005) gets no leader; the anchor at (0, 0.002) gets one.
    /// </summary>
    static swLeaderStyle_e Leader(SurfaceFinishInfo reference) =>
        reference.LeaderTipM is { Length: >= 2 } tip
        && reference.Position is { Length: >= 2 } anchor
        && double.Hypot(tip[0] - anchor[0], tip[1] - anchor[1]) > 1e-3
            ? swLeaderStyle_e.swSTRAIGHT
            : swLeaderStyle_e.swNO_LEADER;

    /// <summary>Turns the symbol to the reference's orientation, or says that it stays turned otherwise.</summary>
    static string? Orient(ISFSymbol symbol, SurfaceFinishInfo reference)
    {
        // An orientation that names no enum value, or one that already matches, needs no change
        // and gives no fault.
        if (SwEnumNames.ValueOf<swSurfaceFinishSymbolOrientation_e>(reference.Orientation) is not { } wanted
            || ComRead.Attempt("ISFSymbol.Orientation", () => symbol.Orientation).OrNull() == wanted)
        {
            return null;
        }

        // The result of the write is ignored; the re-read below decides whether it took effect.
        ComRead.Attempt("ISFSymbol.Orientation", () => { symbol.Orientation = wanted; return true; });
        return ComRead.Attempt("ISFSymbol.Orientation", () => symbol.Orientation).OrNull() == wanted
            ? null
            : $"it stays turned otherwise than the reference's {reference.Orientation}";
    }
}

/// <summary>One family of view symbols: how they are worded, how the replica may differ, and how they are put in place.</summary>
internal sealed record SymbolFamily<T>(string Phase, string Noun, string Inserter) where T : class, IAttachedSymbol, IViewOwned, IDdmShown
{
    /// <summary>
    /// Prints gives a symbol's full wording; Named gives a shorter label.
    /// </summary>
    public required Func<T, string> Prints { get; init; }
    public required Func<T, string> Named { get; init; }

    /// <summary>What the replica records that it does not write, or null when it writes all of it.</summary>
    public required Func<T, string?> Unwritable { get; init; }

    /// <summary>The symbol the reference describes, inserted on the view it is on, or null when it cannot be inserted there.</summary>
    public required Func<ReplicaContext, T, DrawnSymbol?> Draw { get; init; }

    public required Func<T, double[]?> Position { get; init; }
    public required Func<T, double[]?> Tip { get; init; }
    public required Func<T, int?> Leaders { get; init; }
}

/// <summary>One drawn symbol: its annotation, its print read back off it, and the faults in writing it.</summary>
internal sealed record DrawnSymbol(IAnnotation? Annotation, Func<string> Prints, IReadOnlyList<string> Faults);
