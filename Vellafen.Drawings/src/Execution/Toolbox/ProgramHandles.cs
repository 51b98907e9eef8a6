using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Vellafen.Drawings.Contracts.Program;
using Vellafen.FeatureEngine;

namespace Vellafen.Drawings.Execution.Toolbox;

public sealed record HandleResolution(string? Json, string? Refusal);

/// <summary>
/// Glues handles into operation arguments.
///
/// A program mints the handles it names - <c>sheet:active</c> and <c>view:&lt;Name&gt;</c>.
/// This binds those handles to what an operation created once it has been dispatched, and
/// substitutes them into later operations' arguments. A handle nothing earlier bound is refused.
/// </summary>
public sealed class ProgramHandles
{
    private readonly IReadOnlySet<string> _declared;
    private readonly Dictionary<string, string> _realized = new(StringComparer.Ordinal);

    public ProgramHandles(IEnumerable<Contracts.Program.ProgramOp> ops)
    {
        ArgumentNullException.ThrowIfNull(ops);

        // Only handles some op declares in Creates are treated as handles; any other string
        // argument passes through untouched.
        _declared = ops.Select(op => op.Creates).Where(handle => !string.IsNullOrWhiteSpace(handle))
            .Select(handle => handle!).ToHashSet(StringComparer.Ordinal).ToReadOnlySet();
    }

    /// <summary>
    /// Returns why a declared handle could not be <em>realized</em> from the receipt of the op
    /// that created it, or <c>null</c>, in which case the handle is bound and may address that
    /// referent.
    /// </summary>
    public string? Bind(string declared, ToolReceipt receipt)
    {
        ArgumentNullException.ThrowIfNull(receipt);

        // The active sheet binds to its own name and needs nothing from the receipt.
        if (string.Equals(declared, "sheet:active", StringComparison.Ordinal))
        {
            _realized[declared] = declared;
            return null;
        }

        if (ToolHandles.ViewName(declared) is null)
            return $"'{declared}' is neither a view handle nor the active sheet, and those are the "
                + "only things a program mints, so nothing can be bound to it";

        // The first view the receipt reports as created wins; failing that, the view it names.
        string? named = receipt.Created.Select(ToolHandles.ViewName).FirstOrDefault(named => named is not null);
        named ??= Named(receipt.View?.Name);

        if (named is null)
            return $"the receipt claims no view, so the '{declared}' every later op names was never created";

        _realized[declared] = named;
        return null;
    }

    public HandleResolution Resolve(JsonObject arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);

        // The caller's arguments are cloned so substitution never alters the op itself.
        JsonObject resolved = arguments.DeepClone().AsObject();

        // A name the plan mints must arrive at the executed call as the view it stands for, and
        // a name nothing earlier produced must be refused before anything is dispatched. This
        // is what stops `{"view":"sheet:active"}` resolving to whatever drawing sheet SolidWorks
        // happens to call active a moment later.
        foreach (KeyValuePair<string, JsonNode?> pair in resolved.ToList())
        {
            // Only top-level string values are checked; handles nested in objects or arrays are
            // not substituted.
            if (pair.Value is not JsonValue value
                || !value.TryGetValue<string>(out string? handle)
                || !_declared.Contains(handle))
                continue;

            if (!_realized.TryGetValue(handle, out string? realized))
                return new(null, $"RC-UNBOUND-HANDLE: '{pair.Key}' names '{handle}', which no op in this run "
                    + "created, so the operation would address whatever SolidWorks happened to call that");

            // A later Bind of the same handle overwrites the earlier one, so ops after it see the
            // newer view.
            resolved[pair.Key] = JsonValue.Create(realized);
        }

        return new(resolved.ToJsonString(), null);
    }

    private static string? Named(string? viewName) =>
        string.IsNullOrWhiteSpace(viewName) ? null : viewName;
}
