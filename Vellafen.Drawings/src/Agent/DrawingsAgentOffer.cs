namespace Vellafen.Drawings.Agent;

using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Program;
using Vellafen.Drawings.Execution.Toolbox;

/// <summary>
///     What one drawing-domain turn offers the model, named: the catalogued tools any author may
///     call, less those this agent does itself, followed by the skill ops.
///     <para>
///         The model receives this list and nothing else, so a program naming a tool
///         <see cref="Resolve"/> cannot find names one the model was not shown.
///     </para>
/// </summary>
public sealed class DrawingsAgentOffer
{
    /// <summary>
    /// Private so every offer passes through Of, which filters by author and drops the tools this
    /// agent replaces.
    /// </summary>
    private DrawingsAgentOffer(IReadOnlyList<ToolSpec> ops)
    {
        Ops = ops;
    }

    /// <summary>The spec of every tool the model may name, in the one order its schema is sent.</summary>
    public IReadOnlyList<ToolSpec> Ops { get; }

    /// <summary>Whether the model was shown this key at all this turn.</summary>
    public bool Offers(string op) => Resolve(op) is not null;

    /// <summary>
    ///     The spec the model was shown for this key, or null when no shown tool carries it.
    ///     The first match wins, compared without regard to case.
    /// </summary>
    public ToolSpec? Resolve(string op) =>
        Ops.FirstOrDefault(spec => string.Equals(spec.Op.Id, op, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    ///     Whether every statement in the batch is a tool the model was shown and the registry
    ///     marks unable to change the drawing. An empty batch is not a read.
    /// </summary>
    public bool OnlyReads(IReadOnlyList<OpStatement> group)
    {
        // A null batch is a caller error, not an empty read, so it throws rather than returning
        // false.
        ArgumentNullException.ThrowIfNull(group);

        // Count > 0 matters: All on an empty list is true, which would let an empty batch pass as
        // read-only.
        return group.Count > 0
            && group.All(statement => Resolve(statement.Op) is { } resolved && !resolved.Mutates);
    }

    /// <summary>
    ///     Catalogued tools whose work this agent does itself, so they are never offered.
    /// </summary>
    private static readonly IReadOnlySet<string> ReplacedByAgentTools =
        new HashSet<string>(
            ["undo_drawing_edit", "list_entities"],
            StringComparer.Ordinal).ToReadOnlySet();

    /// <summary>
    ///     Every given tool any author may call, less those this agent replaces.
    /// </summary>
    public static DrawingsAgentOffer Of(IEnumerable<ToolSpec> offered)
    {
        // Thrown here rather than at ToList, so a null fails at the call instead of deferred
        // inside the query.
        ArgumentNullException.ThrowIfNull(offered);

        // Materialised once, so Ops keeps one fixed order and Resolve does not re-run the filters
        // on every lookup.
        return new(offered
            .Where(spec => spec.Op.Authors == OpAuthors.Any)
            .Where(spec => !ReplacedByAgentTools.Contains(spec.Name))
            .ToList());
    }

    /// <summary>
    ///     The offer the registry and this client produce together, the skill ops appended.
    ///     Resolution keeps registry ops first, so a skill key that ever collides with a registry
    ///     id resolves to the registry's operation.
    /// </summary>
    public static DrawingsAgentOffer For(DrawingOpCatalog catalog, WrapperManifest manifest)
    {
        // Only the catalog is checked; the manifest is handed to Offered as given.
        ArgumentNullException.ThrowIfNull(catalog);

        // Skill ops come after the registry's, so FirstOrDefault in Resolve reaches a registry op
        // first on a shared key.
        return Of(catalog.Offered(manifest).Concat(DrawingSkillOps.All));
    }
}
