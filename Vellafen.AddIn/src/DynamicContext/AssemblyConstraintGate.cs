namespace Vellafen.AddIn.Core.DynamicContext;

using Vellafen.AddIn.Core.Concepts;
using Vellafen.Shared;

/// <summary>
/// A finished assembly pass must not end while the components it placed are still loose.
/// </summary>
/// <remarks>
/// <list type="bullet">
///     <item><b>Components=0</b> — nothing was placed, so there is nothing loose.</item>
///     <item><b>Components=1</b> — there is no <i>other</i> part to fix a component against.</item>
///     <item><b>Components≥2, Mates&gt;0</b> — the constrained case.</item>
///     <item><b>Components≥2, Mates=0</b> — unconstrained.</item>
/// </list>
/// </remarks>
internal static class AssemblyConstraintGate {
    /// <summary>
    /// The smallest assembly that <i>needs</i> a mate. One component has nothing to be fixed against.
    /// </summary>
    internal const int ComponentsThatNeedAMate = 2;

    /// <summary>
    /// Whether the current assembly document received at least two inserted components and no mate.
    /// </summary>
    internal static bool AssemblyIsUnconstrained(LoopExecutionContext ctx) {
        // Any document that is not an assembly is never reported as unconstrained, however many
        // inserts succeeded.
        if (!VellafenDocTypes.Is(ctx.DocType, "Assembly"))
            return false;
        // Fewer than two successful inserts need no mate, so zero or one component passes.
        if (NativeSuccessAccounting.SuccessCount(ctx, "insert_component") < ComponentsThatNeedAMate)
            return false;
        // A single successful mate is enough to pass this check; this does not prove that every
        // component is fixed.
        return NativeSuccessAccounting.SuccessCount(ctx, "add_mate") == 0;
    }

    /// <returns>the finding, carrying the number of inserted components.</returns>
    internal static HostFinding UnfixedFinding(LoopExecutionContext ctx) =>
        new(HostFindingKinds.NotConstrained) {
            Count = NativeSuccessAccounting.SuccessCount(ctx, "insert_component"),
        };
}
