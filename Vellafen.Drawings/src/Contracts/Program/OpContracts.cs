using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts.Program;

// What a semantic reference resolves through.
public static class SemanticRefKinds
{
    public const string LongestEdge = "longest_edge";
    public const string LargestCircle = "largest_circle";
    public const string WidestSpan = "widest_span";
    public const string Component = "component";
    public const string Feature = "feature";

    /// <summary>
    /// Order is the listing order only; membership is what callers test.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
        [LongestEdge, LargestCircle, WidestSpan, Component, Feature];

    // The kinds that carry the name traded for them.
    public static readonly IReadOnlyList<string> Valued = [Component, Feature];
}

// An entity named by its geometry: curve parameters, a point, and the component, feature and
// body it lies on.
public sealed class GeomRef
{
    [JsonPropertyName("curveParams")]
    public double[] CurveParams { get; set; }

    [JsonPropertyName("pointM")]
    public double[] PointM { get; set; }

    [JsonPropertyName("component")]
    public string Component { get; set; }

    [JsonPropertyName("feature")]
    public string Feature { get; set; }

    [JsonPropertyName("body")]
    public string Body { get; set; }
}

// A coordinate pick the drawing read offered. The sheet point is in sheet millimetres,
// the frame the drawing read reported the pick in.
public sealed class PickRef
{
    [JsonPropertyName("kind")]
    public string Kind { get; set; } = "";

    /// <summary>
    /// Expected as [x, y] in sheet millimetres; an empty array is the unset default.
    /// </summary>
    [JsonPropertyName("sheetMm")]
    public double[] SheetMm { get; set; } = [];

    [JsonPropertyName("component")]
    public string Component { get; set; }
}

// An entity resolved semantically.
public sealed class SemanticRef
{
    public const string KindField = "kind";
    public const string ValueField = "value";

    [JsonPropertyName("kind")]
    [Description("What to find.")]
    public string Kind { get; set; } = "";

    [JsonPropertyName("value")]
    [Description("The component or feature it names, for a component or feature ref.")]
    public string Value { get; set; }
}

// An entity the drawing read names in one of four tiers: geom, pick, a bare id, or semantic.
// Only one field is set.
public sealed class EntityRef
{
    [JsonPropertyName("geom")]
    public GeomRef Geom { get; set; }

    [JsonPropertyName("pick")]
    public PickRef Pick { get; set; }

    [JsonPropertyName("id")]
    [Description("An entity id, as the drawing read gives it.")]
    public string Id { get; set; }

    [JsonPropertyName("semantic")]
    [Description("An entity named by what it is instead of by id.")]
    public SemanticRef Semantic { get; set; }

    // The tier this reference names, or null when it names a mix of them or none.
    public OperandTier? Tier()
    {
        // All four fields are checked, so a reference naming two tiers yields null rather than the
        // first one found.
        var named = Named().ToList();

        return named.Count == 1 ? named[0] : null;
    }

    private IEnumerable<OperandTier> Named()
    {
        if (Geom is not null) yield return OperandTier.Geom;

        if (Pick is not null) yield return OperandTier.Pick;

        // An id of only whitespace does not count as naming the id tier.
        if (!string.IsNullOrWhiteSpace(Id)) yield return OperandTier.Id;

        if (Semantic is not null) yield return OperandTier.Semantic;
    }
}

// The namespaces a drawing op runs under, fixed by the drawing's own vocabulary before any
// host names an op.
public static class OpNamespaces
{
    public const string Sheet = "sheet";
    public const string Doc = "doc";
    public const string View = "view";
    public const string Dim = "dim";
    public const string Tol = "tol";
    public const string Annot = "annot";
    public const string Table = "table";
    public const string Layout = "layout";
    public const string Drawing = "drawing";
    public const string Standard = "standard";

    public static readonly IReadOnlyList<string> All =
        [Sheet, Doc, View, Dim, Tol, Annot, Table, Layout, Drawing, Standard];
}

// The verbs that move or reposition their targets.
public static class OpVerbs
{
    public const string Move = "move";
    public const string SetPosition = "set_position";

    public static readonly IReadOnlyList<string> Positioning = [Move, SetPosition];
}

// The grammar of op ids: a namespace, a separator, and a snake_case verb.
// Lower ASCII letters, the digits and "_" only.
public static class OpIds
{
    public const char Separator = '.';

    public const string DrawingCreate = "drawing.create";
    public const string DrawingReview = "drawing.review";

    private const char WordSeparator = '_';

    public static string Namespace(string op)
    {
        var parts = Split(op);

        return parts?.Namespace;
    }

    public static string Verb(string op)
    {
        var parts = Split(op);

        return parts?.Verb;
    }

    // The namespace is one the drawing's own vocabulary owns.
    // The verb opens with a lower ASCII letter and each of its words is non-empty.
    public static bool IsWellFormed(string op)
    {
        var parts = Split(op);

        // The namespace is matched ordinally, so "Dim.add" fails where "dim.add" passes.
        return parts is { } op_id && OpNamespaces.All.Contains(op_id.Namespace, StringComparer.Ordinal)
            && IsSnakeCase(op_id.Verb);
    }

    // The op moves its targets or sets their position.
    public static bool Positions(string op)
    {
        var verb = Verb(op);

        // Only the verb is compared, so "view.move" and "annot.move" both count as positioning.
        return verb is not null && OpVerbs.Positioning.Contains(verb, StringComparer.Ordinal);
    }

    private static (string Namespace, string Verb)? Split(string op)
    {
        if (op is null) return null;

        var dot = op.IndexOf(Separator);

        // The split is on the first dot, so "dim.add.x" gives the verb "add.x", which then fails
        // the snake_case check; a leading or trailing dot gives null, so "dim." and ".add" never
        // split.
        return dot <= 0 || dot >= op.Length - 1 ? null : (op[..dot], op[(dot + 1)..]);
    }

    private static bool IsSnakeCase(string verb) =>
        char.IsAsciiLetterLower(verb[0]) && verb.Split(WordSeparator).All(word =>
            word.Length > 0 && word.All(IsLowerWordChar));

    private static bool IsLowerWordChar(char c) => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c);
}

// Where an op statement's content came from, for the designer asking why each number is what it is.
public static class OpSourceKinds
{
    public const string User = "user";
    public const string Standard = "standard";
    public const string Model = "model";
    public const string Reference = "reference";

    public static readonly IReadOnlyList<string> All = [User, Standard, Model, Reference];

    // The kinds a GD&T content value can cite: never a standard's rule.
    public static readonly IReadOnlyList<string> Gdt = [User, Model, Reference];
}

// Where an op statement's content came from, for the designer asking why each value is what it is.
public sealed class OpSource
{
    [JsonPropertyName("kind")]
    [Description("Where the content came from.")]
    public string Kind { get; set; } = "";

    [JsonPropertyName("ruleId")]
    [Description("The company standard rule it applies; required when kind is standard.")]
    public string RuleId { get; set; }

    [JsonPropertyName("refId")]
    [Description("The model PMI or reference feature it copies; required when kind is model or reference.")]
    public string RefId { get; set; }
}

// What an op statement's leader means: the entity it points at and its tip.
public sealed class OpLeader
{
    public const string AttachField = "attach";

    [JsonPropertyName("attach")]
    [Description("The entity the leader's arrow points at.")]
    public EntityRef Attach { get; set; }

    [JsonPropertyName("tip")]
    public EntityRef Tip { get; set; }
}

// One intended change in the drawing's own vocabulary, before any host names the op.
public sealed class OpStatement
{
    public const string ReferencePrefix = "$";
    public const string OpField = "op";
    public const string TargetField = "target";
    public const string OperandsField = "operands";
    public const string PlacementField = "placement";
    public const string LeaderField = "leader";
    public const string StyleField = "style";
    public const string ParamsField = "params";

    [JsonPropertyName("id")]
    [Description("Names this statement, so a later statement in the group can target the view it creates as $ and this id.")]
    public string Id { get; set; }

    [JsonPropertyName("op")]
    [Description("The op, as the op index lists it.")]
    public string Op { get; set; } = "";

    [JsonPropertyName("target")]
    [Description("What it acts on, by the name the drawing gives it, or $ and the id of an earlier statement in the group that creates a view.")]
    public string Target { get; set; }

    [JsonPropertyName("operands")]
    [Description("The entities it acts on, as the drawing read names them.")]
    public List<EntityRef> Operands { get; set; } = [];

    [JsonPropertyName("params")]
    [Description("The op's own params, as its signature lists them.")]
    public JsonObject Params { get; set; } = new();

    [JsonPropertyName("placement")]
    [Description("Where it goes: auto for a new element; sheet coordinates only to move something to a place the user named.")]
    public Placement Placement { get; set; }

    [JsonPropertyName("leader")]
    [Description("What its leader points at.")]
    public OpLeader Leader { get; set; }

    [JsonPropertyName("style")]
    public JsonObject Style { get; set; }

    [JsonPropertyName("expects")]
    [Description("What the drawing should show once the group has run.")]
    public List<OpExpectation> Expects { get; set; } = [];

    [JsonPropertyName("source")]
    [Description("Where its content came from.")]
    public OpSource Source { get; set; } = new();

    [JsonPropertyName("reason")]
    [Description("One short sentence saying why it runs; it is recorded with the edit and shown to the user.")]
    public string Reason { get; set; } = "";

    // The statement this one targets, as the id after its $ reference sign.
    public string TargetReference()
    {
        var target = Target;

        // A target of only "$" gives null, just as a name without the prefix does; "$v1" gives
        // "v1".
        return target is null ||
               target.Length <= ReferencePrefix.Length ||
               !target.StartsWith(ReferencePrefix, StringComparison.Ordinal)
            ? null
            : target[ReferencePrefix.Length..];
    }
}

// One statement as read, or the fault that stopped it reading as one.
public sealed record OpStatementRead(OpStatement Statement, string Fault);

public static class OpStatementJson
{
    private const string Whole = "the statement";

    public static string Serialize(OpStatement statement)
    {
        return JsonSerializer.Serialize(statement, ProgramJson.Strict);
    }

    public static OpStatementRead Read(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json ?? "");

            // Keys named twice are rejected before deserializing, because the serializer would
            // otherwise keep one of the values without any fault.
            var doubled = ProgramJson.NamedTwiceWithin(document.RootElement, "");

            if (doubled is not null)
            {
                return new OpStatementRead(null, doubled.Fault(Whole));
            }

            // Exceptions other than JsonException, such as one from a null json, are not caught
            // here; null json becomes an empty string and fails to parse as a JsonException
            // instead.
            var statement = JsonSerializer.Deserialize<OpStatement>(document.RootElement, ProgramJson.Strict);

            return statement is null
                ? new OpStatementRead(null, "the statement is JSON null, not an object")
                : HoldsNull(statement)
                    ? new OpStatementRead(null, "operands and expects hold objects, never null")
                    : new OpStatementRead(statement, null);
        }
        catch (JsonException reason)
        {
            return new OpStatementRead(null, "the statement does not read as the statement shape: " + reason.Message);
        }
    }

    // A list holding a null entry, which deserializes clean and would surface as a null
    // reference far from this read.
    private static bool HoldsNull(OpStatement statement)
    {
        // Only these two lists are checked; a null Params or Source read from explicit JSON null
        // passes through.
        return statement.Operands.Any(operand => operand is null) ||
               statement.Expects.Any(expectation => expectation is null);
    }
}
