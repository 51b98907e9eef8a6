using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Contracts.Program;

namespace Vellafen.Drawings.Execution.Toolbox.Query;

/// <summary>Reads a drawing document model for the agent, one topic at a time.</summary>
public static class DrawingQuery
{
    /// <summary>Answers a request given in its JSON form.</summary>
    /// <remarks>Malformed arguments are answers too — a refusal whose fault names the right argument.</remarks>
    public static QueryAnswer Answer(string json, DrawingDocumentModel ddm)
    {
        // A read that yields no request always carries a fault, which the null-forgiving access
        // relies on.
        var read = QueryRequestJson.Read(json);
        return read.Request is { } answered
            ? Answer(answered, ddm)
            : QueryAnswer.Refused("RC-BAD-QUERY", read.Fault!);
    }

    /// <summary>Answers one topic, or refuses it.</summary>
    public static QueryAnswer Answer(QueryRequest request, DrawingDocumentModel ddm) =>
        Answer(request, ddm, 8000);

    /// <summary>
    /// Topic lookup ignores case; Answer and the refusals index this by the canonical name, so a
    /// topic missing here throws KeyNotFoundException instead of refusing.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Topic> Topics =
        new Dictionary<string, Topic>(StringComparer.OrdinalIgnoreCase)
        {
            ["sheet"] = new(["cursor"], SheetTopic.Items),
            ["views"] = new(["view", "kind", "cursor"], ViewsTopic.Items),
            ["annotations"] = new(["view", "component", "kind", "cursor"], AnnotationsTopic.Items),
            ["dims"] = new(["view", "component", "kind", "cursor"], DimsTopic.Items),
            ["tables"] = new(["kind", "cursor"], TablesTopic.Items),
            ["findings"] = new(["view", "cursor"], FindingsTopic.Items),

            // Topics the host answers itself, not the drawing document model.
            ["model"] = new(["cursor"], null),
            ["standard"] = new(["kind", "cursor"], null),

            ["entities"] = new(["view", "component", "kind", "cursor"], null) { Needs = "view" },
            ["render"] = new([], null),
        };

    /// <summary>Whether the host answers this topic itself, with no document model at all.</summary>
    public static bool ServedByTheHost(string topic) =>
        TopicOf(topic) is { Items: null };

    /// <summary>Why the host cannot answer this request, if it needs the drawing model.</summary>
    public static QueryAnswer? HostRefusal(QueryRequest request, DrawingDocumentModel? ddm)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Checks run in order, shape before need before view, so the first fault found is the one
        // reported.
        var name = NameOf(request);
        return ShapeRefusal(request, name)
            ?? NeedsRefusal(request, name)
            ?? (ddm is null ? null : ViewRefusal(request, ddm));
    }

    /// <summary>The answer for lines the agent already holds, paged the same way as every other topic.</summary>
    public static QueryAnswer Lines(QueryRequest request, IReadOnlyList<string> lines, string? note = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(lines);
        // The cursor defaults to the first page, and the budget matches the public Answer overload
        // so host lines page alike.
        return QueryPages.Page(NameOf(request), lines, request.Cursor ?? 0, 8000, note);
    }

    internal static QueryAnswer Answer(QueryRequest request, DrawingDocumentModel ddm, int budget)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(ddm);

        var name = NameOf(request);

        // The request's own form is checked before the drawing, so a malformed
        // question never reaches it.
        if (ShapeRefusal(request, name) is { } shape)
            return shape;

        // A host topic is refused here only after its filters pass, so a bad filter is reported
        // ahead of the host refusal.
        return Topics[name].Items is not { } items
            ? QueryAnswer.Refused("RC-HOST-TOPIC", $"{name} is served by the host, not by the drawing document model")
            : ViewRefusal(request, ddm) ?? Page(items, request, ddm, name, budget);
    }

    /// <summary>A request names a view; one the drawing does not have is refused, not empty.</summary>
    private static QueryAnswer? ViewRefusal(QueryRequest request, DrawingDocumentModel ddm)
    {
        var view = request.View;
        // The requested name is trimmed before matching, so surrounding spaces never turn a real
        // view into a refusal.
        return view is null || ddm.Views.Any(each => DrawingViewNames.Answers(each.Name, view.Trim()))
            ? null
            : QueryAnswer.Refused(
                "RC-NO-VIEW",
                $"no view named {QueryText.Name(view)} in this drawing; its views are "
                    + string.Join(", ", ddm.Views.Select(each => QueryText.Name(each.Name))));
    }

    /// <summary>
    /// An unrecognised alias falls back to the topic as given, which must then be a key of Topics.
    /// </summary>
    private static string NameOf(QueryRequest request) =>
        QueryTopics.Canonical(request.Topic) ?? request.Topic;

    private static Topic? TopicOf(string topic) =>
        Topics.TryGetValue(topic, out var found) ? found : null;

    /// <summary>
    /// A filter that topic does not take — one that would only have been ignored in
    /// silence, leaving the agent to believe a drawing filtered by it.
    /// </summary>
    private static QueryAnswer? ShapeRefusal(QueryRequest request, string name)
    {
        // The request's own fault outranks a stray filter, so only one refusal is given at a time.
        if (request.Fault() is { } fault)
            return QueryAnswer.Refused("RC-BAD-QUERY", fault);

        var topic = Topics[name];
        // Only the first filter the topic does not take is named, e.g. a view sent to tables
        // refuses with "tables takes no view; it takes kind, cursor".
        var given = request.GivenFilters().FirstOrDefault(filter => !topic.Filters.Contains(filter));
        return given is null
            ? null
            : QueryAnswer.Refused(
                "RC-BAD-QUERY", $"{name} takes no {given}; it takes {Taken(topic)}");
    }

    private static string Taken(Topic topic) =>
        topic.Filters.Count == 0 ? "no filter" : string.Join(", ", topic.Filters);

    /// <summary>A topic that answers one item at a time refuses without one, saying which to send.</summary>
    private static QueryAnswer? NeedsRefusal(QueryRequest request, string name)
    {
        var needs = Topics[name].Needs;
        // A topic with no required filter never refuses here.
        return needs is null || request.GivenFilters().Contains(needs)
            ? null
            : QueryAnswer.Refused(
                "RC-BAD-QUERY", $"{name} reads one {needs} at a time; name it in {needs}");
    }

    private static QueryAnswer Page(
        Func<QueryScope, IEnumerable<QueryItem>> topic,
        QueryRequest request,
        DrawingDocumentModel ddm,
        string name,
        int budget)
    {
        // Items are listed once, so a kind filter, a cursor and the kinds note all see the same
        // set.
        var items = topic(QueryScope.Of(ddm, request)).ToList();
        var kind = request.Kind;

        // A kind none of the items has is answered with the kinds that are there.
        var kindedItems = kind is null
            ? items
            : items.Where(item => string.Equals(item.Kind, kind.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
        // The kinds note appears only when a kind filter emptied a non-empty list; an empty topic
        // pages with no note.
        return QueryPages.Page(
            name,
            kindedItems.Select(item => item.Line).ToList(),
            request.Cursor ?? 0,
            budget,
            kindedItems.Count == 0 && items.Count > 0 ? KindsPresent(items) : null);
    }

    private static string KindsPresent(IEnumerable<QueryItem> items) =>
        "kinds here: "
        + string.Join(", ", items.Select(item => item.Kind).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(kind => kind, StringComparer.Ordinal));

    private sealed record Topic(IReadOnlyList<string> Filters, Func<QueryScope, IEnumerable<QueryItem>>? Items)
    {
        /// <summary>A filter a topic cannot do without, named so its refusal answers it.</summary>
        public string? Needs { get; init; }
    }
}
