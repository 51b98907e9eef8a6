using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.AppearanceSet;

/// <summary>
/// Change-an-appearance executor. Reads the current MaterialPropertyValues,
/// overlays per-channel deltas, writes back, reads back per channel, and defends
/// against silent failure. MaterialPropertyValues indices: 0=R, 1=G, 2=B,
/// 7=Transparency (0–1 normalised).
/// </summary>
public sealed class AppearanceSetExecutor : FeatureOperatorBase<AppearanceSetSpec>
{
    private const string OperationLabel = "set_appearance";

    // SolidWorks MaterialPropertyValues indices ([0..8]).
    private const int IdxR = 0;
    private const int IdxG = 1;
    private const int IdxB = 2;
    private const int IdxTransparency = 7;

    internal const string UnverifiedAfter = "NOT VERIFIED (no read-back)";

    // SOLIDWORKS defaults to an opaque grey. [R,G,B,Ambient,Diffuse,Specular,Shininess,Transparency,EmissionLevel]
    private static readonly double[] SwDefaults = [0.8, 0.8, 0.8, 0.4, 0.6, 0.4, 0.5, 0.0, 0.0];

    /// <summary>
    /// Absolute tolerance, in SolidWorks' 0–1 MaterialPropertyValues scale, for a
    /// colour channel read-back to count as "the value we just wrote": one and a
    /// half steps of a 0–255 channel, enough to absorb rounding in the COM round-trip.
    /// </summary>
    private const double ColorReadbackToleranceNorm = 1.5 / 255.0;

    /// <summary>
    /// Absolute tolerance for the Transparency channel read-back: one and a half
    /// steps of a 0–100 percentage.
    /// </summary>
    private const double TransparencyReadbackToleranceNorm = 1.5 / 100.0;

    /// <summary>
    /// Whether the post-write read-back genuinely applied every requested channel.
    /// Any requested channel reading back outside its tolerance of the requested
    /// value means the write had no effect. Fields left null in the spec were never
    /// issued and are not checked. A short <paramref name="after"/> read-back array
    /// (fewer than nine MaterialPropertyValues entries) cannot contradict the write,
    /// so it counts as applied.
    /// </summary>
    internal static bool RequestedChannelsApplied(double[] after, AppearanceSetSpec spec)
    {
        if (after.Length < 9) return true; // no nine-channel read-back to contradict the write

        // A channel left null in the spec was never written, so it is not compared; a missing
        // read-back array has already been treated as applied above.
        if (spec.RNorm.HasValue && Math.Abs(after[IdxR] - spec.RNorm.Value) > ColorReadbackToleranceNorm)
            return false;
        if (spec.GNorm.HasValue && Math.Abs(after[IdxG] - spec.GNorm.Value) > ColorReadbackToleranceNorm)
            return false;
        if (spec.BNorm.HasValue && Math.Abs(after[IdxB] - spec.BNorm.Value) > ColorReadbackToleranceNorm)
            return false;
        // Transparency has a wider tolerance than colour: 1.5 / 100 = 0.015, against 1.5 / 255 ≈
        // 0.0059 for R, G and B.
        if (spec.TransparencyNorm.HasValue
            && Math.Abs(after[IdxTransparency] - spec.TransparencyNorm.Value) > TransparencyReadbackToleranceNorm)
            return false;

        return true;
    }

    protected override PreconditionResult CheckPreconditions(IModelDoc2 doc, AppearanceSetSpec spec)
    {
        // A null document, as passed by CheckPreconditionsPublic, skips the document checks and
        // passes, so the spec-level paths can be tested without SolidWorks.
        if (doc is not null)
        {
            var isPart = DocumentContext.IsPart(doc);
            var isAssembly = DocumentContext.IsAssembly(doc);
            if (!isPart && !isAssembly)
            {
                return PreconditionResult.Fail(
                    FeatureEngineErrors.RequiresPartOrAssembly(OperationLabel) +
                        " Open a Part (.sldprt) or Assembly (.sldasm) and try again.",
                    "Open or activate a Part or Assembly document, then retry.");
            }

            // A component path is checked here, before any write, so a bad path fails as a
            // precondition and not halfway through execution.
            var pathCheck = DocumentContext.RequireComponentPathInAssembly(
                doc, OperationLabel, spec.ComponentPath, "the appearance change");
            if (!pathCheck.IsMet) return pathCheck;
        }
        return PreconditionResult.Ok();
    }

    protected override IOperationResult? ValidateSpec(AppearanceSetSpec spec)
    {
        // A spec that sets no channel would write the current values back unchanged and report a
        // change, so it is rejected before execution.
        if (spec.RNorm is null && spec.GNorm is null && spec.BNorm is null && spec.TransparencyNorm is null)
            return OperationResult.ValidationFailed(
                OperationLabel + " requires at least one channel to change: r, g, b " +
                    "(0–255) for colour, or transparency (0–100) for transparency. " +
                    "Example: set_appearance(r=255, g=0, b=0) for red.");
        return null;
    }

    /// <summary>Internal-testing hook — public wrapper around <c>CheckPreconditions</c>.</summary>
    public PreconditionResult CheckPreconditionsPublic(AppearanceSetSpec spec)
        => CheckPreconditions(doc: null!, spec);

    /// <summary>Internal-testing hook — public wrapper around <c>ValidateSpec</c>.</summary>
    public IOperationResult? ValidateSpecPublic(AppearanceSetSpec spec)
        => ValidateSpec(spec);

    protected override IOperationResult ExecuteCore(IModelDoc2 doc, AppearanceSetSpec spec)
    {
        // Body-scoped appearance — paint named solid bodies, never the document.
        if (spec.BodyNames is { Count: > 0 })
            return PaintNamedBodies(doc, spec);

        // IAssemblyDoc inherits MaterialPropertyValues from IModelDoc2, so the
        // Document level carries colour and transparency for both part and
        // assembly documents — no assembly-specific COM path needed. A component
        // path recolours that component's own appearance; without one the whole
        // document is recoloured as before.
        IComponent2? doc_component = null;
        // A blank or whitespace-only path counts as no path, and the whole document is recoloured.
        if (!string.IsNullOrWhiteSpace(spec.ComponentPath))
        {
            var (component, _, resolveError) = AssemblyComponentResolver.Resolve(doc, spec.ComponentPath!);
            // A path that does not resolve returns the resolver's error before anything is read or
            // written.
            if (resolveError is not null) return resolveError;
            doc_component = component;
        }

        // Read each target's current MaterialPropertyValues; overlay deltas.
        var vals = ReadCurrentValues(doc, doc_component);
        // The copy keeps the pre-write values for the report, because vals is overwritten in place
        // by the deltas below.
        var before = (double[])vals.Clone();

        // Only channels set in the spec are overwritten, so ambient, diffuse, specular, shininess
        // and emission keep their current values.
        if (spec.RNorm is { } r)        vals[IdxR]            = r;
        if (spec.GNorm is { } g)        vals[IdxG]            = g;
        if (spec.BNorm is { } b)        vals[IdxB]            = b;
        if (spec.TransparencyNorm is { } t) vals[IdxTransparency] = t;

        try
        {
            WriteValues(doc, doc_component, vals);
        }
        catch (Exception ex)
        {
            return OperationResult.Error(
                OperationLabel + ": failed to write MaterialPropertyValues — " + ex.Message +
                    ". The COM property may not be settable in this document state.");
        }

        // The redraw comes before the read-back, but its failure is swallowed and does not affect
        // the verdict.
        TryGraphicsRedraw(doc);

        // SolidWorks can return success from the MaterialPropertyValues write while
        // silently ignoring it, and the next read then returns the old values. On the
        // document path a read-back that misses the request is reported as a silent
        // failure; a component's raw read-back is not taken as proof of failure.
        var hasReadback = TryReadRawValues(doc, doc_component, out var after);
        // With no nine-entry read-back, after is empty; RequestedChannelsApplied then returns
        // true, so an unreadable document is never called a silent failure.
        if (ReadbackProvesSilentFailure(doc_component is not null, after, spec))
        {
            return OperationResult.SilentFailure(
                OperationLabel + " wrote MaterialPropertyValues but a readback shows the requested " +
                    "colour/transparency did not take effect — the property write was " +
                    "silently ignored in this document state. Verify a Part or component is active " +
                    "and editable, then retry; if the part uses a face/body Appearance override, set " +
                    "the colour through the SolidWorks Appearances pane instead.");
        }

        var posture = doc_component is not null
            ? " on component '" + spec.ComponentPath + "'"
            : string.Empty;

        // Passing an empty array makes every reported After null, which is shown as the unverified
        // marker.
        var readbacks = AppearanceReadbacks(before, hasReadback ? after : [], vals, spec);

        var changeLines = new List<string>();
        // The unverified marker rides on the channel it belongs to (After = null).
        foreach (var reading in readbacks)
            changeLines.Add($"{reading.Channel}: {reading.Before} → {reading.After ?? UnverifiedAfter}");
        var changes = string.Join(", ", changeLines);

        // Whitespace-only paths fall back to "the active document" here, matching the test used
        // when resolving the component.
        var target = string.IsNullOrWhiteSpace(spec.ComponentPath) ? "the active document" : spec.ComponentPath;
        var valueReadbacks = new List<Operations.Shared.ValueReadback>();
        foreach (var reading in readbacks)
            valueReadbacks.Add(new Operations.Shared.ValueReadback(
                $"{target} {reading.Channel}", reading.Before, reading.After, reading.Expected,
                MismatchIsContradiction: doc_component is null));

        return new OperationResult
        {
            Success             = true,
            FeatureName         = string.Empty,
            FeatureCountDelta   = 0,
            // Component-scoped edits are still live; user must Save (Asm).
            UserFacingMessage   = $"Appearance updated{posture}: {changes}.",
            MutationReceipt     = Operations.Shared.ValueReadbackEvidence.Receipt(OperationLabel, "appearance", valueReadbacks),
        };
    }

    // -----------------------------------------------------------------------
    // Per-body colour

    /// <summary>
    /// Paints solid bodies by name. A SOLIDWORKS body carries its own
    /// MaterialPropertyValues2, so colour written here reaches only those bodies:
    /// the document appearance, the feature tree, and every other body keep theirs.
    /// The colour is found by writing, then reading the bodies back. A
    /// face/body-level override can pin an appearance the channel write cannot
    /// change — SolidWorks returns success and retains the old colour — so the
    /// read-back is the only binding proof of change and a body that did not
    /// change is reported as a silent failure, never as success.
    /// </summary>
    private IOperationResult PaintNamedBodies(IModelDoc2 doc, AppearanceSetSpec spec)
    {
        // Body names only resolve inside a part, so an assembly with bodyNames set is refused
        // instead of falling back to document colouring.
        if (doc is not IPartDoc part)
        {
            return OperationResult.Error(
                OperationLabel + ": bodyNames paints solid bodies inside a part, and the active document is " +
                    "not a part. Drop bodyNames to colour the whole document, or activate the part.");
        }

        var lookup = Operations.Shared.SolidBodyByName.Resolve(part, spec.BodyNames!);
        // Any missing name aborts before any body is painted, so a partly matched list never
        // leaves some bodies recoloured.
        if (lookup.NotFound.Count > 0)
        {
            return OperationResult.Error(
                OperationLabel + ": body(ies) not found: " + string.Join(", ", lookup.NotFound) + ". " +
                    (lookup.Available.Count > 0
                        ? "This part's solid bodies are: " + string.Join(", ", lookup.Available) + "."
                        : "This part has no solid bodies.") +
                    " Names come from list_bodies; rename_batch changes them.");
        }

        var readbacks = new List<Operations.Shared.ValueReadback>();
        var painted = new List<string>();

        foreach (var body in lookup.Found)
        {
            // Each body is read, overlaid and written on its own, so bodies with different
            // starting colours keep their own untouched channels.
            var before = ReadBodyValues(body, doc);
            var vals = (double[])before.Clone();

            if (spec.RNorm is { } r) vals[IdxR] = r;
            if (spec.GNorm is { } g) vals[IdxG] = g;
            if (spec.BNorm is { } b) vals[IdxB] = b;
            if (spec.TransparencyNorm is { } t) vals[IdxTransparency] = t;

            try { body.MaterialPropertyValues2 = vals; }
            catch (Exception ex)
            {
                // A throw on a later body returns at once, and bodies earlier in the list stay
                // repainted.
                return OperationResult.Error(
                    $"{OperationLabel}: writing MaterialPropertyValues2 on body " +
                        $"'{NameOfBody(body)}' threw — {ex.Message}.");
            }

            // ReadBodyValues falls back to SwDefaults when the read fails, so this After is never
            // null in practice.
            var after = ReadBodyValues(body);
            foreach (var reading in AppearanceReadbacks(before, after, vals, spec))
                readbacks.Add(new Operations.Shared.ValueReadback(
                    NameOfBody(body) + " " + reading.Channel,
                    reading.Before, reading.After, reading.Expected, MismatchIsContradiction: true));

            painted.Add(NameOfBody(body));
        }

        TryGraphicsRedraw(doc);

        // A read-back that does not match the write is the signature of a body
        // that kept its colour: the channel write returns success regardless.
        var unchanged = readbacks
            .Where(reading => reading.After is not null && reading.After != reading.Expected)
            .Select(reading => reading.Target)
            .ToList();
        if (unchanged.Count > 0)
        {
            return OperationResult.SilentFailure(
                OperationLabel + " wrote MaterialPropertyValues2 but a read-back shows " +
                    string.Join(", ", unchanged) + " did not take the requested value. The body override " +
                    "was refused in this document state; colour the document instead, or set the " +
                    "appearance once through the SolidWorks Appearances pane to confirm the body " +
                    "accepts one.");
        }

        return new OperationResult
        {
            Success           = true,
            FeatureName       = string.Empty,
            FeatureCountDelta = 0,
            UserFacingMessage =
                $"Appearance updated on {painted.Count} body(ies): {string.Join(", ", painted)}. " +
                $"Every other body and the document appearance are unchanged.",
            MutationReceipt   = Operations.Shared.ValueReadbackEvidence.Receipt(OperationLabel, "appearance", readbacks),
        };
    }

    private static string NameOfBody(IBody2 body)
    {
        // A failed name read gives an empty label so the report can still be built, but it may
        // show unnamed bodies.
        try { return body.Name ?? string.Empty; }
        catch { return string.Empty; }
    }

    // A body without its own appearance shows the part's, so when a part is given its values are
    // the starting point.
    private static double[] ReadBodyValues(IBody2 body, IModelDoc2? part = null)
    {
        try
        {
            // A short or non-double array is replaced wholesale instead of padded,
            // unlike the document read.
            if (body.MaterialPropertyValues2 is double[] v && v.Length >= 9)
                return v;
        }
        catch { /* fall through */ }
        return part is null ? (double[])SwDefaults.Clone() : ReadCurrentValues(part, null);
    }

    /// <summary>
    /// One readback per channel the request actually set. Colour is reported as
    /// RGB() and transparency as a percentage so a user reads the value they asked
    /// for, not SolidWorks' 0–1 storage scale.
    /// </summary>
    internal readonly record struct AppearanceChannel(
        string Channel, string Before, string? After, string Expected);

    internal static IReadOnlyList<AppearanceChannel> AppearanceReadbacks(
        double[] before, double[] after, double[] requested, AppearanceSetSpec spec)
    {
        var readbacks = new List<AppearanceChannel>();
        // An after array shorter than nine entries means no read-back, so After is null for every
        // channel.
        var hasReadback = after.Length >= 9;

        // R, G and B are reported together as one colour entry whenever any one of them is set;
        // the unset ones show their carried-over values.
        if (spec.RNorm is not null || spec.GNorm is not null || spec.BNorm is not null)
        {
            readbacks.Add(new AppearanceChannel(
                "colour",
                Rgb(before),
                hasReadback ? Rgb(after) : null,
                Rgb(requested)));
        }

        if (spec.TransparencyNorm is not null)
        {
            readbacks.Add(new AppearanceChannel(
                "transparency",
                Percent(before[IdxTransparency]),
                hasReadback ? Percent(after[IdxTransparency]) : null,
                Percent(requested[IdxTransparency])));
        }

        return readbacks;
    }

    private static string Rgb(double[] v)
        => $"RGB({(int)Math.Round(v[IdxR] * 255.0)},{(int)Math.Round(v[IdxG] * 255.0)},{(int)Math.Round(v[IdxB] * 255.0)})";

    /// <summary>
    /// For example, 0.25 becomes "25%", and Math.Round uses banker's rounding on exact halves.
    /// </summary>
    private static string Percent(double norm) => $"{(int)Math.Round(norm * 100.0)}%";

    /// <summary>
    /// No rebuild is run for an appearance change; the current result passes through unchanged.
    /// </summary>
    protected override IOperationResult RebuildAndCheckErrors(IModelDoc2 doc, IOperationResult current, IReadOnlyList<RebuildDiagnostic> errorBaseline, FeatureOperatorBase<AppearanceSetSpec>.DangledDependentBaseline dependencyBaseline) => current;

    private static double[] ReadCurrentValues(IModelDoc2 doc, IComponent2? component)
    {
        try
        {
            var raw = component is not null ? component.MaterialPropertyValues : doc.MaterialPropertyValues;
            // The live array is returned, not a copy; the caller clones it before overlaying
            // deltas.
            if (raw is double[] d && d.Length >= 9) return d;
            // SOLIDWORKS may return a shorter array; pad with defaults.
            if (raw is double[] d2 && d2.Length > 0)
            {
                var padded = (double[])SwDefaults.Clone();
                // Entries past the end of the short array keep their SwDefaults values.
                Array.Copy(d2, padded, Math.Min(d2.Length, 9));
                return padded;
            }
        }
        catch { /* fall through to the component's model, then defaults */ }
        // A component without its own appearance shows its model's, so that is the starting point.
        if (component is not null)
        {
            IModelDoc2? model = null;
            try { model = component.GetModelDoc2() as IModelDoc2; }
            catch { /* model unavailable; use defaults */ }
            if (model is not null) return ReadCurrentValues(model, null);
        }
        return (double[])SwDefaults.Clone();
    }

    // Writes go through the typed COM property: the component's own appearance
    // for a component path, otherwise the document's.
    private static void WriteValues(IModelDoc2 doc, IComponent2? component, double[] vals)
    {
        if (component is not null)
        {
            component.MaterialPropertyValues = vals;
            return;
        }
        doc.MaterialPropertyValues = vals;
    }

    private static bool TryReadRawValues(IModelDoc2 doc, IComponent2? component, out double[] vals)
    {
        vals = Array.Empty<double>();
        try
        {
            var raw = component is not null ? component.MaterialPropertyValues : doc.MaterialPropertyValues;
            // Unlike ReadCurrentValues, a short array is not padded here; it counts as no
            // read-back.
            if (raw is double[] d && d.Length >= 9) { vals = d; return true; }
        }
        catch { /* raw read unavailable for this document/component; treat as unreadable */ }
        return false;
    }

    /// <summary>
    /// Whether the post-write read-back proves SolidWorks silently ignored the
    /// request; always false for a component path, whose raw read-back does not
    /// show whether the rendered colour changed. For the document path this is
    /// true when a requested channel reads back outside its tolerance.
    /// </summary>
    internal static bool ReadbackProvesSilentFailure(bool isComponentPath, double[] readback, AppearanceSetSpec spec)
        => !isComponentPath && !RequestedChannelsApplied(readback, spec);

    /// <summary>
    /// Best-effort graphics repaint after a write, failure-tolerant — the
    /// read-back is the binding proof of what SolidWorks actually did, never
    /// this redraw.
    /// </summary>
    private static void TryGraphicsRedraw(IModelDoc2 doc)
    {
        try { doc.GraphicsRedraw2(); }
        catch { /* graceful skip — redraw is cosmetic, read-back is canonical */ }
    }
}
