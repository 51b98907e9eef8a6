namespace Vellafen.Drawings.Agent;

using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Program;
using Vellafen.Drawings.Execution.Toolbox;

/// <summary>
///     The composite ops the agent can call: <c>drawing.create</c> and <c>drawing.review</c>.
///     Held apart from the registry the way <see cref="DrawingsAgentOffer"/> holds them apart,
///     each declared with the params it takes beside the checks that read them.
///     <para>
///         A skill the model names is one statement and it runs alone in its group.
///     </para>
/// </summary>
public static class DrawingSkillOps
{
    /// <summary>The page size the user named, as the name they wrote.</summary>
    private const string SheetSizeParam = "sheetSize";

    /// <summary>The drawing scale the user named, as the number they wrote.</summary>
    private const string ScaleParam = "scale";

    /// <summary>
    ///     Why a skill's change is not observable as a delta: the skill reports what it did itself.
    /// </summary>
    private const string AnswersForItself =
        "a skill answers with its own report of what it did";

    /// <summary>
    ///     The spec of a composite key this agent answers, or null.
    /// </summary>
    public static ToolSpec? Of(string op) =>
        All.FirstOrDefault(spec => string.Equals(spec.Op.Id, op, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    ///     The refusal of a group holding a skill statement, or null when it may run. A skill runs alone in its
    ///     group, its statement must have the declared shape, and every value it carries must pass its param's check.
    /// </summary>
    public static OpRefusal? Refusal(IReadOnlyList<OpStatement> group, OpTurn turn)
    {
        // Both arguments are dereferenced below, the turn by the shape check.
        ArgumentNullException.ThrowIfNull(group);
        ArgumentNullException.ThrowIfNull(turn);

        // Finds the first statement that keys a skill, carried with its position so the refusal
        // names the right statement.
        var entry = group
            .Select((statement, index) =>
            {
                var spec = Of(statement.Op);

                // A null marks a non-skill statement; FirstOrDefault below skips them.
                return spec is null ? null : new SkillAt(spec, statement, index);
            })
            .FirstOrDefault(entry => entry is not null)
            ?? throw new ArgumentException("a group with no skill op has no skill refusal", nameof(group));

        // The id comes from the skill statement itself, even when another statement makes the
        // group too large.
        var id = OpStatementChecker.IdOf(entry.Statement, entry.Index);

        // Checked before shape and values, so a skill sent with company is refused for that alone,
        // whatever its params hold.
        if (group.Count > 1)
        {
            return new OpRefusal(
                id,
                entry.Spec.Op.Id,
                "RC-BAD-STATEMENT",
                entry.Spec.Op.Id + " runs alone in its group; send it as the only statement and the rest in the next group",
                OpSignature.Render(entry.Spec));
        }

        // Shape comes before values; ValuesFault reads the params and assumes they already have
        // the declared shape.
        if (OpStatementShape.Fault(entry.Statement, entry.Spec, turn) is { } shape)
        {
            return new OpRefusal(id, entry.Spec.Op.Id, shape.Code, shape.Message, OpSignature.Render(entry.Spec));
        }

        // Only values that are present are checked; a missing optional param passes.
        if (ValuesFault(entry.Statement.Params, entry.Spec) is { } values)
        {
            return new OpRefusal(id, entry.Spec.Op.Id, values.Code, values.Message, OpSignature.Render(entry.Spec));
        }

        return null;
    }

    /// <summary>
    ///     The drawing request embodied in a composite statement, or null when it names none. The
    ///     single place a skill's free parameters are read back as the values they carry.
    /// </summary>
    public static DrawingRequest? RequestOf(OpStatement statement)
    {
        ArgumentNullException.ThrowIfNull(statement);

        // Each read yields null when the key is absent, so an omitted param stays null rather than
        // defaulting.
        var sheet = statement.Params[SheetSizeParam]?.GetValue<string>().Trim();
        var scale = statement.Params[ScaleParam]?.GetValue<double>();
        // These keys must match the names given to UsersWords in Create, or these reads always
        // yield null.
        var recreateSaid = statement.Params["recreateSaid"]?.GetValue<string>().Trim();
        var notACopySaid = statement.Params["notACopySaid"]?.GetValue<string>().Trim();

        // Null when none of the four is present, so a bare drawing.create carries no request at
        // all.
        return sheet is not null || scale is not null || recreateSaid is not null || notACopySaid is not null
            ? new DrawingRequest
            {
                Sheet = sheet is { } || scale is { }
                    ? new RequestedSheet
                    {
                        Size = sheet,
                        Scale = scale
                    }
                    : null,
                RecreateSaid = recreateSaid,
                NotACopySaid = notACopySaid
            }
            : null;
    }

    /// <summary>
    ///     The fault of the first present value that fails its param's check, or null when every value is sound.
    /// </summary>
    private static OpFault? ValuesFault(System.Text.Json.Nodes.JsonObject parameters, ToolSpec spec)
    {
        // Walks the declared arguments in order, not the sent params, so the first declared
        // failing argument is reported and undeclared keys are never checked here.
        return spec.ArgumentSchema
            .Select(argument => parameters[argument.Name] is { } value ? ValueFault(argument, value) : null)
            .FirstOrDefault(fault => fault is not null);
    }

    private static OpFault? ValueFault(ToolArgument argument, System.Text.Json.Nodes.JsonNode value)
    {
        // The first arm catches strings with an allowed list; only strings without one fall to the
        // free-text arm below, so the order of the two arms matters.
        return argument.Schema?.Type switch
        {
            "string" when argument.Schema.Allowed is { Count: > 0 } allowed => value is
            System.Text.Json.Nodes.JsonValue json &&
                                                                                                     json.TryGetValue(
                                                                                                         out string?
                                                                                                             text) &&
                                                                                                     allowed.Contains(
                                                                                                         text.Trim(),
                                                                                                         StringComparer
                                                                                                             .OrdinalIgnoreCase)
                ? null
                : Bad(argument.Name + " is one of " + string.Join(", ", allowed)),
            "string" => value is System.Text.Json.Nodes.JsonValue json &&
                                              json.TryGetValue(out string? words) &&
                                              !string.IsNullOrWhiteSpace(words)
                ? null
                : Bad(argument.Name + " is the user's own words, copied as text"),
            "number" => value is System.Text.Json.Nodes.JsonValue json &&
                                             json.TryGetValue(out double number) && double.IsFinite(number) &&
                                             number > 0
                ? null
                : Bad(argument.Name + " is a positive number"),
            var type => throw new InvalidOperationException(
                $"a skill param of type {type} has no value check, so {argument.Name} could reach the skill unread")
        };
    }

    private static OpFault Bad(string message) => new("RC-BAD-STATEMENT", message);

    /// <summary>
    /// Every skill is offered to any author with an unobservable delta, so its effect is known only
    /// from its own report.
    /// </summary>
    private static ToolSpec Skill(
        string op,
        string useWhen,
        string useNot,
        string example,
        EditToolKind kind,
        IReadOnlyList<ToolArgument> parameters,
        ToolUndo undo) =>
        new(
            op,
            useWhen,
            ToolCategory.Control,
            kind,
            ToolHops.Edit,
            new DrawingEditArgumentContract(Array.Empty<string>(), Array.Empty<IReadOnlyList<string>>()),
            parameters,
            new OpContract(op, useWhen, useNot, example, OpAuthors.Any,
                OpDelta.Unobservable(AnswersForItself)),
            Array.Empty<string>(),
            180000,
            undo);

    /// <summary>
    ///     A free-text param that carries the user's own words, described by <paramref name="means"/>.
    /// </summary>
    private static ToolArgument UsersWords(string name, string means) =>
        new(name, new ToolArgumentSchema("string") { Description = means });

    /// <summary>
    ///     A param taken exactly as the named catalogue tool declares it, so a skill's value descriptions do not
    ///     drift from the tool's.
    /// </summary>
    private static ToolArgument ParamOf(string tool, string name) =>
        DrawingToolSchemas.For(tool).SingleOrDefault(argument => argument.Name == name)
        ?? throw new InvalidOperationException(tool + " declares no " + name + " for a skill to take");

    /// <summary>
    /// Size and scale are taken from the catalogue tools' own declarations; a missing one throws
    /// when this type is first initialised.
    /// </summary>
    public static ToolSpec Create { get; } =
        Skill(
            "drawing.create",
            "the user asks for a new drawing of the open part or assembly",
            "a change to a drawing that is already open: the edit ops",
            "{\"op\":\"drawing.create\",\"params\":{\"sheetSize\":\"A3\"},\"source\":{\"kind\":\"user\"},\"reason\":\"The user wants a drawing of the open part on A3.\"}",
            EditToolKind.Structural,
            new[]
            {
                ParamOf("attach_sheet_format", "sheetSize"),
                ParamOf("set_sheet_scale", "scale"),
                UsersWords("recreateSaid",
                    "The user's own words, copied exactly in their language, that asked to copy a reference drawing: 'recreate this drawing', 'exactly like the attached one', 'comme celui joint'. Omit it otherwise. It only words the answer; it never decides whether a drawing is a copy."),
                UsersWords("notACopySaid",
                    "Only when the model has its own reference drawing, stored or attached: the user's own words, copied exactly in their language, that asked for a drawing other than a copy of it. A new drawing instead: 'don't copy the old one', 'from my standard, not a copy'. Content of their own choosing: 'on A3', 'at 1:2', 'only the front and top views', 'without the section'. Not such words: 'make a drawing', 'a new drawing', 'draw this', 'recreate it 1:1', and content the model cannot carry, such as a flat pattern of an assembly. Without these words the drawing is that copy and nothing else the request sets is applied to it.")
            },
            ToolUndo.SnapshotOnly);

    // ——— review ———

    /// <summary>
    ///     A review of the open drawing, taking no params and changing nothing that can be undone.
    /// </summary>
    public static ToolSpec Review { get; } =
        Skill(
            "drawing.review",
            "the user asks for a review or check of the open drawing",
            "the checker's findings on one view alone: findings",
            "{\"op\":\"drawing.review\",\"source\":{\"kind\":\"user\"},\"reason\":\"The user asked whether the drawing is ready to release.\"}",
            EditToolKind.Layout,
            Array.Empty<ToolArgument>(),
            ToolUndo.None);

    /// <summary>
    ///     Every skill, in the one order an offer and a catalogue present them.
    /// </summary>
    public static IReadOnlyList<ToolSpec> All { get; } = [Create, Review];

    /// <summary>One statement, the skill it keys, and where it stands, carried together.</summary>
    private sealed record SkillAt(ToolSpec Spec, OpStatement Statement, int Index);
}
