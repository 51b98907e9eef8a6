using System.Collections.Concurrent;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Reference.Ddm;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// Resolves a visible entity of a drawing view by walking the view's current visible-entity set.
///
/// SOLIDWORKS allocates COM proxies lazily: a visible-entity array read from a COM object in one
/// call frame can yield zero handles in another. This walker calls GetVisibleEntities2 inline,
/// casts immediately, and re-enumerates per call rather than caching, so every harness invocation
/// sees a fresh, live set.
/// </summary>
internal static class EntityResolver
{
    /// <summary>
    /// The default number of entities a walk describes. Across several components it is shared
    /// through round-robin, not given to each component.
    /// </summary>
    public const int PerComponentCap = 400;

    /// <summary>What the view still shows for one lane of entities — the measurement AND why it
    /// failed. GetVisibleEntities2 answers zero when the view genuinely shows no such entity, and
    /// throws when the COM answer is unreadable; the diagnostic tells the two apart.</summary>
    public static RawEntityWalk Visible(IView view, IComponent2? component, swViewEntityType_e kind)
    {
        if (view is null)
            return new RawEntityWalk(Array.Empty<object>(), null);
        var answered = Answered(view, component, kind);
        SolidWorksThreadProgress.Report();
        return answered;
    }

    /// <summary>
    /// One whole-view <see cref="Visible"/> lane: when the view answers nothing without a
    /// diagnostic and the view can be drawn, the lane is asked exactly once more.
    /// </summary>
    public static RawEntityWalk VisibleOnceDrawn(IView view, swViewEntityType_e kind)
    {
        var first = Visible(view, null, kind);
        // The second ask happens only for an empty answer with no diagnostic. A thrown read is
        // returned as it is, and so is a view that could not be drawn.
        return first is { Entities.Count: 0, Diagnostic: null } && Drawn(view) is not null
            ? Visible(view, null, kind)
            : first;
    }

    /// <summary>One GetVisibleEntities2 lane, answered or explained.</summary>
    private static RawEntityWalk Answered(IView view, IComponent2? component, swViewEntityType_e kind)
    {
        try
        {
            // A null or non-array answer becomes an empty lane rather than a failure, so it can
            // only read as showing nothing.
            return new RawEntityWalk(view.GetVisibleEntities2(component as Component2, (int)kind) as object[] ?? [], null);
        }
        catch (Exception ex)
        {
            return new RawEntityWalk(Array.Empty<object>(), $"IView.GetVisibleEntities2 threw {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Entities of the requested kind the view shows, up to <paramref name="cap"/>. A whole-view
    /// walk that answers nothing falls through to the view's visible components.
    /// </summary>
    public static EntityWalk Walk(IView view, string viewName, IComponent2? component, swViewEntityType_e kind, int cap = PerComponentCap)
    {
        var kindName = KindName(kind);
        var raw = Visible(view, component, kind);
        // A thrown GetVisibleEntities2 is reported as the diagnostic, so it never reaches the
        // per-component fallback and is never taken as an empty view.
        if (raw.Diagnostic is not null)
            return new EntityWalk(viewName, kindName, System.Array.Empty<VisibleEntity>(), 0, raw.Diagnostic, NothingUnread);
        // A component lane, or a whole-view answer with entities, is final. Only an empty,
        // readable whole-view answer goes on to ask each visible component.
        if (component is not null || raw.Entities.Count > 0)
            return Described(viewName, kindName, [raw.Entities], cap, NothingUnread);
        return AcrossComponents(view, viewName, kindName, kind, cap);
    }

    /// <summary>
    /// An empty whole-view answer: the visible components are listed and each is asked for its
    /// own lane. When the view lists no component, the view is drawn once and both the whole-view
    /// lane and the component list are asked again. What stays unread is reported, never taken
    /// as a confirmed absence.
    /// </summary>
    private static EntityWalk AcrossComponents(
        IView view, string viewName, string kindName, swViewEntityType_e kind, int cap)
    {
        var components = VisibleComponents(view);
        // This matches only a measured empty list. A failed GetVisibleComponents read has no
        // value, skips the redraw and is reported below through Describe.
        if (components.Value is { Count: 0 })
        {
            var drawn = Drawn(view);
            if (drawn is not null)
            {
                // After drawing, the whole-view lane is asked again first; if it now answers, no
                // component walk is needed and the redraw is carried as the only unread note.
                var repainted = Visible(view, null, kind);
                if (repainted.Entities.Count > 0)
                    return Described(viewName, kindName, [repainted.Entities], cap, new[] { drawn });
                components = VisibleComponents(view);
                if (components.Value is { Count: > 0 })
                    return AcrossVisible(view, viewName, kindName, kind, cap, components.Value, [drawn]);
            }
        }
        return components.Value is { Count: > 0 } visible
            ? AcrossVisible(view, viewName, kindName, kind, cap, visible, [])
            : new EntityWalk(viewName, kindName, Array.Empty<VisibleEntity>(), 0, null, new[]
            {
                components.IsMeasured
                    ? $"the view lists no visible component and answers no {kindName} of its own ({DisplayMode(view)})"
                    : components.Describe(),
            });
    }

    /// <summary>
    /// Asks each visible component for its own lane. Each component keeps its own lane; a lane
    /// that fails or answers empty is recorded as unread with the component's leaf name.
    /// </summary>
    private static EntityWalk AcrossVisible(
        IView view, string viewName, string kindName, swViewEntityType_e kind, int cap,
        IReadOnlyList<IComponent2> visible, List<string> unread)
    {
        var lanes = new List<IReadOnlyList<object>>(visible.Count);
        foreach (var component in visible)
        {
            var lane = Visible(view, component, kind);
            if (lane.Diagnostic is not null)
                unread.Add($"{ComponentLeaf(component)}: {lane.Diagnostic}");
            else if (lane.Entities.Count == 0)
                unread.Add($"{ComponentLeaf(component)}: shows no {kindName} ({StateOf(component)})");
            else
                lanes.Add(lane.Entities);
        }

        // Every component answered empty or failed, so the display mode is added beside the
        // per-component reasons.
        if (lanes.Count == 0)
            unread.Add($"the view is drawn {DisplayMode(view)}");
        return Described(viewName, kindName, lanes, cap, unread);
    }

    /// <summary>
    /// The view's visible components, read once more when the first answer is empty and the view
    /// can be drawn.
    /// </summary>
    public static ComRead<IReadOnlyList<IComponent2>> VisibleComponentsOnceDrawn(IView view)
    {
        var components = VisibleComponents(view);
        return components.Value is { Count: 0 } && Drawn(view) is not null
            ? VisibleComponents(view)
            : components;
    }

    /// <summary>
    /// A non-null string means GetPolylines7 ran without throwing; callers treat that as the view
    /// now being drawn. The coordinate count is only reported, not checked.
    /// </summary>
    private static string? Drawn(IView view)
    {
        var drawn = ComRead.Attempt("IView.GetPolylines7", () =>
        {
            view.GetPolylines7((short)1, out var lines);
            return lines as double[] is { } coordinates ? coordinates.Length : 0;
        });
        return drawn.IsMeasured
            ? $"the view listed no component until GetPolylines7 drew it ({drawn.Value} coordinate(s))"
            : null;
    }

    /// <summary>
    /// Why a component answered no entities: lightweight, or its suppression state.
    /// </summary>
    private static string StateOf(IComponent2 component)
    {
        var suppression = ComRead.Attempt("IComponent2.GetSuppression2", component.GetSuppression2);
        // A failed suppression read is reported in place of the state rather than guessed.
        return suppression.IsMeasured is false
            ? suppression.Describe()
            : AssemblyComponentWalker.OriginSignalsNeedResolve((int)suppression.Value)
                ? "it is lightweight, so SOLIDWORKS holds no geometry for it to answer with"
                : $"suppression state {(swComponentSuppressionState_e)suppression.Value}";
    }

    /// <summary>
    /// The view's display mode, reported beside lanes that answered nothing.
    /// </summary>
    private static string DisplayMode(IView view)
    {
        var mode = ComRead.Attempt("IView.GetDisplayMode2", view.GetDisplayMode2);
        return mode.IsMeasured
            ? $"display mode {(swViewDisplayMode_e)mode.Value}"
            : mode.Describe();
    }

    /// <summary>
    /// Describes up to <paramref name="cap"/> entities across the lanes; the total counts every
    /// entity the lanes answered.
    /// </summary>
    private static EntityWalk Described(string viewName, string kindName, IReadOnlyList<IReadOnlyList<object>> lanes, int cap, IReadOnlyList<string> unread)
    {
        // The total counts every entity before the cap, so a caller can compare it with the
        // described count and tell a capped walk from a complete one; 3 lanes of 300 give a total
        // of 900 with 400 described.
        var truncated = lanes.Sum(lane => lane.Count);
        var entities = new List<VisibleEntity>(Math.Min(truncated, cap));
        // Round-robin across lanes: round one takes a curve from every component before round
        // two appends any component's second, so the cap cannot spend itself on the first
        // component's 400 while every other sits unread.
        for (var offset = 0; entities.Count < cap; offset++)
        {
            var appended = false;
            foreach (var lane in lanes)
            {
                // Checked inside the pass as well, so the cap is not overrun partway through a
                // round; with cap 400 and 3 lanes the last round stops after one or two lanes.
                if (entities.Count == cap)
                    break;
                if (offset < lane.Count)
                {
                    // The index is the position in the combined round-robin list, not in the
                    // entity's own lane, so handles stay unique across components within one walk.
                    entities.Add(Describe(viewName, entities.Count, lane[offset]));
                    appended = true;
                }
            }
            if (!appended)
                break;
        }
        return new EntityWalk(viewName, kindName, entities, truncated, null, unread);
    }

    /// <summary>
    /// The components the view reports as visible.
    /// </summary>
    public static ComRead<IReadOnlyList<IComponent2>> VisibleComponents(IView view) =>
        ComRead.Attempt<IReadOnlyList<IComponent2>>("IView.GetVisibleComponents", () =>
            (view.GetVisibleComponents() as object[] ?? [])
            .OfType<IComponent2>().ToList());

    /// <summary>
    /// A name finds a component: the instance's own name first, then its leaf name, then the
    /// model it is an instance of.
    /// </summary>
    public static IReadOnlyList<IComponent2> FindComponents(IReadOnlyList<IComponent2> components, string name)
    {
        var named = components.Select(component => (component, names: ComponentNames.Of(component))).ToList();
        // The first rule that matches any component wins, so a looser rule is never consulted once
        // a stricter one finds something. No match returns an empty list, never null.
        return Matching(named, names => names.IsTheInstance(name))
            ?? Matching(named, names => names.IsTheInstanceLeaf(name))
            ?? Matching(named, names => names.IsAnInstanceOf(name))
            ?? Array.Empty<IComponent2>();
    }

    private static IReadOnlyList<IComponent2>? Matching(
        IReadOnlyList<(IComponent2 component, ComponentNames names)> named,
        Func<ComponentNames, bool> answers) =>
        named.Where(entry => answers(entry.names)).Select(entry => entry.component).ToList() is { Count: > 0 } found
            ? found
            : null;

    /// <summary>
    /// The instance name every call here addresses a component by.
    /// </summary>
    public static string ComponentName(IComponent2 component) => ComponentNames.Of(component).Instance;

    private static string ComponentLeaf(IComponent2 component) => ComponentNames.Of(component).Leaf;

    /// <summary>
    /// The GetVisibleEntities2 kind a requested entity kind is walked by; anything but a vertex
    /// or a face is walked as an edge.
    /// </summary>
    public static swViewEntityType_e EntityType(string kind) =>
        DrawingEntityKinds.Canonical(kind) switch
        {
            "vertex" => swViewEntityType_e.swViewEntityType_Vertex,
            "face" => swViewEntityType_e.swViewEntityType_Face,
            _ => swViewEntityType_e.swViewEntityType_Edge,
        };

    /// <summary>
    /// Entities whose length is unknown, including every face and vertex, are dropped, not ordered
    /// last.
    /// </summary>
    public static IReadOnlyList<VisibleEntity> LongestFirst(IReadOnlyList<VisibleEntity> entities) =>
        entities.Where(entity => entity.LengthM is not null)
            .Select(entity => (entity, length: entity.LengthM ?? 0))
            .OrderByDescending(pair => pair.length)
            .Select(pair => pair.entity)
            .ToList();

    /// <param name="index">Exact <see cref="EntityHandle.Index"/>.</param>
    public static VisibleEntity? Index(IReadOnlyList<VisibleEntity> entities, int index) =>
        entities.FirstOrDefault(entity => entity.Handle.Index == index);

    /// <summary>
    /// Resolves by identity: every entity the handle describes; when several match, the one with
    /// the handle's index is chosen.
    /// </summary>
    public static EntityLookup Find(IReadOnlyList<VisibleEntity> entities, EntityHandle handle)
    {
        var matches = entities.Where(entity => entity.Handle.Describes(handle)).ToList();
        if (matches.Count == 0)
            return new EntityLookup(null, matches);
        if (matches.Count == 1)
            return new EntityLookup(matches[0], matches);
        // Legacy-handle compatibility only: an old index-only handle may match two COM proxies
        // of the same entity, which are one selectable thing.
        return new EntityLookup(matches.FirstOrDefault(entity => entity.Handle.Index == handle.Index), matches);
    }

    private static string KindName(swViewEntityType_e kind) => kind switch
    {
        swViewEntityType_e.swViewEntityType_Vertex => "vertex",
        swViewEntityType_e.swViewEntityType_Face => "face",
        _ => "edge",
    };

    private static VisibleEntity Describe(string viewName, int index, object entity)
    {
        var attachment = AttachedEntityReader.Classify(entity, AttachmentOwner.DrawingView);
        // Only edges get a length; it is null when the curve, its parameters or GetLength3 cannot
        // be read.
        var lengthM = entity is IEdge edge ? EdgeLength(edge) : null;
        var fingerprint = EntityHandle.FingerprintOf(
            attachment.Kind, attachment.Curve, lengthM, attachment.Component, attachment.Feature, attachment.Body);
        return new VisibleEntity(
            new EntityHandle(viewName, index, fingerprint),
            attachment.Kind, attachment.Curve, lengthM,
            attachment.Component, attachment.Feature, attachment.Body,
            entity as IEntity);
    }

    private static double? EdgeLength(IEdge edge)
    {
        var curve = ComRead.Attempt("IEdge.GetCurve", () => edge.GetCurve() as ICurve).Value;
        var parameters = ComRead.Attempt("IEdge.GetCurveParams3", () => edge.GetCurveParams3() as ICurveParamData).Value;
        // Length comes from the curve between the edge's own parameter bounds, not the whole
        // underlying curve.
        if (curve is null || parameters is null)
            return null;
        return ComRead.Attempt("ICurve.GetLength3",
                () => curve.GetLength3(parameters.UMinValue, parameters.UMaxValue)).OrNull();
    }

    /// <summary>The nothing carried beside a measured walk, shared rather than rebuilt empty.</summary>
    private static readonly string[] NothingUnread = System.Array.Empty<string>();
}

/// <summary>
/// Holds the last entity a tool resolved, so a result can echo what was touched.
/// </summary>
internal sealed class EntitySelectionRecord
{
    public VisibleEntity? Selected { get; private set; }
    public void Record(VisibleEntity entity) => Selected = entity;
}
