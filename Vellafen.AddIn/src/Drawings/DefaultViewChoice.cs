using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.Bedrock;
using Vellafen.AddIn.Core.Concepts;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Model;
using Vellafen.Drawings.Planning;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// Asks a model which views besides the front a part's drawing needs, from the part's measured
/// geometry, and remembers the answer for the session so the same geometry is not asked about twice.
/// An isometric view is always drawn too, so the choice never has to show the part's shape.
/// </summary>
internal sealed class DefaultViewChoice
{
    // ----------------------------------------------------------------------------------------------
    // The tool, and the vocabulary both the schema and the parser use.
    // ----------------------------------------------------------------------------------------------

    internal const string ToolName = "choose_views";

    /// <summary>
    /// Both the schema and the parser read these names, so renaming one keeps the tool's arguments
    /// and their parsing in step.
    /// </summary>
    private const string ViewsField = "views";
    private const string ReasonField = "reason";

    /// <summary>
    /// Bounds the session's cache of answers. When it is full it is cleared rather than trimmed, so an
    /// evicted answer costs one more question.
    /// </summary>
    private const int MaxRemembered = 512;

    // ----------------------------------------------------------------------------------------------
    // The views, and the reason given for them (`reason` is only logged).
    // ----------------------------------------------------------------------------------------------

    /// <summary>
    /// The instructions, in model axes, so a model reasons about the geometry. The orientation lines are
    /// generated from the axis frames the view kinds are defined by.
    /// </summary>
    private static readonly string Instructions =
        "You choose the views of a 2D manufacturing drawing of one part besides its front view, which it always has. " +
        "An isometric view is always drawn too, so no view is chosen to show the part's shape. Call " + ToolName + " exactly once.\n" +
        "- " + ViewsField + ": the fewest views from " + string.Join(", ", DefaultViews.Choosable) + " that, with the front view, " +
        "let every size, feature and hole position be dimensioned. Choose one view; choose a second only when it is the only view that locates a hole or shows the outline of a cut such as a pocket, slot or notch. " +
        "Every view beside the front states the depth the front cannot, so depth alone never needs a second view. A hole is located in the view that sees it as a circle, the view seen along the hole's axis. " +
        "A round boss, shaft or tube needs no view of its own: its diameter is dimensioned across it in a view that shows its length.\n" +
        "- reason: one short line.\n" +
        "Orientations, in model axes:\n" +
        string.Join("\n", new[] { "front" }.Concat(DefaultViews.Choosable).Select(Orientation));

    /// <summary>
    /// The schema's enum lists only choosable views, though the parser still filters in case a
    /// reply strays from it.
    /// </summary>
    private static readonly BoundedRead Read = new(
        ToolName: ToolName,
        ToolDescription: "Record the views the drawing shows besides its front view.",
        Instructions: Instructions,
        Schema: new
        {
            type = "object",
            properties = new Dictionary<string, object>
            {
                [ViewsField] = new { type = "array", items = new { type = "string", @enum = DefaultViews.Choosable.ToArray() } },
                [ReasonField] = new { type = "string" },
            },
            required = new[] { ViewsField },
        });

    // ----------------------------------------------------------------------------------------------

    private readonly IModelTurnClient _client;
    /// <summary>
    /// Logged with each answer, but not part of the cache key, so a different model reuses answers
    /// cached for the same geometry.
    /// </summary>
    private readonly string _modelId;
    private readonly ConcurrentDictionary<string, IReadOnlyList<string>> _remembered;

    /// <summary>The answers of this session, used when no cache of its own is passed in.</summary>
    private static readonly ConcurrentDictionary<string, IReadOnlyList<string>> Session =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Case-insensitive, so "Views" or "VIEWS" in a reply still binds to the Said properties.
    /// </summary>
    private static readonly JsonSerializerOptions Loose = new() { PropertyNameCaseInsensitive = true };

    /// <param name="client">The turn client the view choice asks.</param>
    /// <param name="modelId">The model the view choice asks.</param>
    /// <param name="remembered">The cache of answers; the session's own cache when none is given.</param>
    public DefaultViewChoice(IModelTurnClient? client, string modelId, ConcurrentDictionary<string, IReadOnlyList<string>>? remembered = null)
    {
        // A null client is kept as null on purpose: ChooseAsync checks it and then answers only
        // from the cache.
        _client = client!;
        _modelId = modelId;
        // Instances built without a cache share the static Session, so answers carry across
        // instances in one session.
        _remembered = remembered ?? Session;
    }

    /// <summary>
    /// The views beyond the front that <paramref name="model"/> needs, or <c>null</c> when no answer could
    /// be had and the measured geometry must be left to choose.
    /// </summary>
    public async Task<IReadOnlyList<string>?> ChooseAsync(ModelContextSummary model, CancellationToken ct)
    {
        // With no digest there is nothing to key the cache on, so the measured geometry decides.
        var geometryDigest = Supplied.Text(model.GeometryDigest);
        if (geometryDigest is null)
        {
            return null;
        }

        // Equal digests give equal keys, so parts of the same geometry share one answer even
        // across files.
        var key = KeyOf(geometryDigest);
        if (_remembered.TryGetValue(key, out var chosen))
        {
            Logger.Info($"[DrawingPlan] '{model.File}' keeps the views chosen for it earlier: {Listed(chosen)}");
            return chosen;
        }

        // Checked after the cache, so a cached answer is still returned when there is no client.
        if (_client is null)
        {
            return null;
        }

        var answer = await BoundedModelRead.CallAsync(_client, _modelId, Read, ModelAnswerFacts.Render(model), ct).ConfigureAwait(false);
        // An empty list counts as an answer and is cached; only a failure or an unreadable reply
        // yields null and is not cached.
        if (answer.Failure is null && Parsed(answer.ArgumentsJson) is ({ } views, var reason) && views is not null)
        {
            // Count and Clear are not atomic with the write below, so concurrent callers can
            // slightly overshoot the bound before it clears.
            if (_remembered.Count >= MaxRemembered)
            {
                _remembered.Clear();
            }

            _remembered[key] = views;
            Logger.Info($"[DrawingPlan] '{model.File}' views chosen: {Listed(views)} because {reason ?? "no reason given"} " +
                        $"({answer.ElapsedMs} ms, model={_modelId})");
            return views;
        }

        Logger.Warn($"[DrawingPlan] '{model.File}': the measured geometry picks the views, because the view choice " +
                    $"returned none ({answer.Failure ?? "an unreadable answer"}, {answer.ElapsedMs} ms, model={_modelId})");
        return null;
    }

    /// <summary>The cache key: the SHA-256 of the geometry digest, in hex.</summary>
    private static string KeyOf(string digest)
    {
        // Hashing gives a fixed 64-character hex key however long the digest is.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(digest)));
    }

    /// <summary>
    /// The model's answer, or <c>null</c> for a missing or unreadable one. Names that are not choosable
    /// views are dropped, names are trimmed and lower-cased, duplicates are dropped, and of several views
    /// seen along the same axis only the first is kept; the rest keep the order the reply listed them in.
    /// </summary>
    private static (IReadOnlyList<string>? Views, string? Reason)? Parsed(string? argumentsJson)
    {
        // An empty argument string is treated like an unreadable answer, so the caller falls back
        // to geometry.
        if (string.IsNullOrWhiteSpace(argumentsJson))
        {
            return null;
        }

        try
        {
            // Deserializes "null" to null; a malformed body throws JsonException and is caught
            // below.
            var answer = JsonSerializer.Deserialize<Said>(argumentsJson, Loose);
            if (answer is null)
            {
                return null;
            }

            // `Distinct` ahead of the grouping: names that differ only by case or padding count once.
            var views = answer.Views?
                .OfType<string>()
                .Where(kind => DefaultViews.Choosable.Any(choosable => DrawingViewKinds.Is(kind, choosable)))
                .Select(kind => kind.Trim().ToLowerInvariant())
                .Distinct(StringComparer.Ordinal)
                .GroupBy(kind => StandardViewAxes.For(kind)?.NormalAxis)
                .Select(seenAlongOneAxis => seenAlongOneAxis.First())
                .ToList();
            // A blank reason becomes null, logged as "no reason given".
            return (views, Supplied.Text(answer.Reason));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string Listed(IReadOnlyList<string> views)
    {
        return views.Count > 0 ? string.Join(", ", views) : "none";
    }

    /// <summary>
    /// One view's orientation line for the instructions, built from the view's axis frame.
    /// </summary>
    private static string Orientation(string kind)
    {
        // Runs from the static Instructions initializer, so a choosable kind without an axis frame
        // fails type initialization.
        var frame = StandardViewAxes.For(kind)
            ?? throw new InvalidOperationException($"the '{kind}' view has no axis frame to describe");
        var outOfScreen = StandardViewAxes.OutOfScreenSign(frame);
        return $"- {kind}: {Signed(frame.HorizontalAxis, frame.HorizontalSign)} across, {Signed(frame.VerticalAxis, frame.VerticalSign)} up, " +
               $"seen from {Signed(frame.NormalAxis, outOfScreen)}";
    }

    private static string Signed(int axis, int sign)
    {
        // Zero counts as positive.
        return (sign < 0 ? "-" : "+") + GeometryAxis.Name(axis);
    }

    private sealed class Said
    {
        public List<string>? Views { get; set; }

        public string? Reason { get; set; }
    }
}
