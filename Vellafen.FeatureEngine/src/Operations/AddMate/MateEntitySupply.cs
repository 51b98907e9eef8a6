using SolidWorks.Interop.sldworks;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.AddMate;

/// <summary>What an add_mate spec entity supply resolves to.</summary>
/// <param name="Entities">The resolved entities in wire order; empty when the supply itself is refused.</param>
/// <param name="Error">
/// Set when the supply cannot yield this definition's entities — a stale PID, or the wrong number of them.
/// </param>
public sealed record MateEntitySupplyResult(IReadOnlyList<object> Entities, OperationResult? Error);

/// <summary>
/// Turns an add_mate spec's entity supply — the explicit PIDs, or, when none are supplied, the current SolidWorks
/// selection — into the entity objects a type definition's recipe consumes.
/// </summary>
/// <remarks>
/// The entities are handed over in the order given. The selection is walked by index with
/// <c>GetSelectedObject6</c>, so the first selected object is the definition's first entity.
/// </remarks>
public static class MateEntitySupply
{
    /// <summary>Resolves <paramref name="spec"/>'s entities for <paramref name="definition"/> in <paramref name="doc"/>.</summary>
    public static MateEntitySupplyResult Resolve(IModelDoc2 doc, AddMateSpec spec, MateTypeDefinition definition)
    {
        // Any supplied PID takes the explicit path; the selection is consulted only when none are
        // given.
        var supplied = AddMateRequirements.SuppliedPids(spec);
        var limited = AddMateRequirements.IsLimited(spec);
        // Limited changes how many entities are required and in what order, so it is passed to
        // both paths.
        return supplied.Count > 0 ? FromPids(doc, supplied, definition, limited) : FromSelection(doc, definition, limited);
    }

    /// <summary>
    /// Resolves each named PID in the order given. A PID that names nothing is refused, with the reason when one
    /// is known.
    /// </summary>
    private static MateEntitySupplyResult FromPids(
        IModelDoc2 doc, IReadOnlyList<string> pids, MateTypeDefinition definition, bool limited)
    {
        var entities = new List<object>(pids.Count);
        for (var i = 0; i < pids.Count; i++)
        {
            // A success that still yields a null entity is treated like a failure, so the list
            // never holds null.
            if (!AssemblyMateApplier.TryResolveEntity(doc, pids[i], out var entity, out var reason) || entity is null)
            {
                // The first bad PID stops the walk; entities already resolved are dropped and the
                // result is empty.
                return Failed(OperationResult.PreconditionFailed(
                    $"add_mate ({definition.WireName}) could not resolve entity {i + 1} of {pids.Count}"
                        + (reason is null
                            ? " — the PID is stale, so the face or edge it named has been rebuilt or deleted"
                            : $": {reason}") + ".",
                    "Re-read the entities you need with get_body_topology(componentName=…) or get_selection, " +
                        $"then pass entityPids in this order: {definition.EntityOrderWhen(limited)}."));
            }

            entities.Add(entity);
        }

        return new MateEntitySupplyResult(entities, null);
    }

    /// <summary>
    /// Reads the current selection by index — <c>GetSelectedObjectCount2</c> for the count and
    /// <c>GetSelectedObject6</c> per slot — so the first selected object is the definition's first entity. A
    /// selection of the wrong count, or one with an empty slot, is refused with what is required.
    /// </summary>
    private static MateEntitySupplyResult FromSelection(IModelDoc2 doc, MateTypeDefinition definition, bool limited)
    {
        // The required count depends on limited; for example a limited definition may need more
        // entities than the plain one.
        var count = definition.EntityCountWhen(limited);
        // Without a selection manager, this reports zero selected rather than throwing.
        if (doc.SelectionManager is not ISelectionMgr selection)
        {
            return Failed(NeedsEntities(definition, limited, 0));
        }

        // A mark of -1 counts selections with any mark.
        var found = selection.GetSelectedObjectCount2(-1);
        // The count must match exactly; an extra selected object is refused just like a missing
        // one.
        if (found != count)
        {
            return Failed(NeedsEntities(definition, limited, found));
        }

        var entities = new List<object>(found);
        // Selection indices are 1-based, so the loop runs from 1 through found.
        for (var index = 1; index <= found; index++)
        {
            var entity = selection.GetSelectedObject6(index, -1);
            if (entity is null)
            {
                // index - 1 reports how many slots were filled before the empty one.
                return Failed(NeedsEntities(definition, limited, index - 1));
            }

            entities.Add(entity);
        }

        return new MateEntitySupplyResult(entities, null);
    }

    /// <summary>The refusal for a supply that cannot bind this definition, naming the order it would have been filled in.</summary>
    private static OperationResult NeedsEntities(MateTypeDefinition definition, bool limited, int found) =>
        OperationResult.PreconditionFailed(
            $"add_mate ({definition.WireName}) needs {definition.EntityCountWhen(limited)} " +
                $"entities and {found} are selected. In order: {definition.EntityOrderWhen(limited)}.",
            $"Pass entityPids with {definition.EntityCountWhen(limited)} PIDs from get_body_topology(componentName=…) or " +
                "get_selection — that needs no click and cannot pick the wrong face by accident.");

    /// <summary>
    /// Refusals always carry an empty entity list, so callers can rely on Error alone.
    /// </summary>
    private static MateEntitySupplyResult Failed(OperationResult error) => new([], error);
}
