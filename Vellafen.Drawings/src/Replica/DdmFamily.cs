/*
 * Identifies an item family by owning type, member name and optional kind, printed as
 * Owner.Member[Kind].
 */
using Vellafen.Drawings.Execution;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Replica;

internal sealed record DdmFamily(Type Owner, string Member, string? Kind = null)
{
    /// <summary>
    /// Uses the type's short name, so owner View, member Scale, kind null prints "View.Scale".
    /// </summary>
    public override string ToString() => Kind is null ? $"{Owner.Name}.{Member}" : $"{Owner.Name}.{Member}[{Kind}]";
}
