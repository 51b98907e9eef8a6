using System.Collections.Generic;
using System.Linq;
using System.Text;
using Vellafen.Drawings.Execution.Toolbox;

namespace Vellafen.AddIn.Core.Drawings.Agent;

/// <summary>The operations a drafting turn is offered, as its prompt lists them: an index of what each is for, and
/// the call signature of each, with an example where the operation declares one.</summary>
internal static class OpIndexRenderer
{
    internal sealed record OpIndex(string Index, string HotSignatures);

    public static OpIndex Render(IReadOnlyList<ToolSpec> ops)
    {
        var index = new StringBuilder();
        var signatures = new StringBuilder();
        foreach (var spec in ops)
        {
            var id = spec.Op?.Id is { Length: > 0 } opId ? opId : spec.Name;
            var useWhen = spec.Op?.UseWhen is { Length: > 0 } when ? when : spec.Description;
            index.Append("- ").Append(id).Append(": ").Append(useWhen);
            if (spec.Op?.UseNot is { Length: > 0 } not) index.Append(" Not for: ").Append(not);
            index.AppendLine();

            signatures.Append(id).Append('(')
                .Append(string.Join(", ", spec.ArgumentSchema.Select(argument => argument.Name)))
                .Append(')');
            if (spec.Op?.Example is { Length: > 0 } example) signatures.Append("  e.g. ").Append(example);
            signatures.AppendLine();
        }

        return new OpIndex(index.ToString().TrimEnd(), signatures.ToString().TrimEnd());
    }
}
