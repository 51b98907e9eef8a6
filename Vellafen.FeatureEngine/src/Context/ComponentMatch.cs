using System;
using System.Collections.Generic;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context
{
    /// <summary>
    /// The component a part name selects, or why none could be chosen — most commonly
    /// because more than one of them is the same part.
    ///
    /// A copied tool or fixture appears in the tree as several instances that share one
    /// name. When that happens, the boolean returned by <c>IComponent.Select</c> cannot
    /// be trusted: it is false on the first pass and true on the second, which is why
    /// callers could only verify the second. Selection is therefore done directly from
    /// the component reference handed back by <c>IAssemblyDoc.GetComponents</c>.
    /// </summary>
    public readonly record struct ComponentMatch(
        IComponent2? Component,
        ComponentMatchFailure Failure,
        IReadOnlyList<string> AmbiguousInstances,
        IReadOnlyList<string> AvailableInstances)
    {
        /// <summary>
        /// A shared empty array stands in for the unused instance list in every result.
        /// </summary>
        static readonly string[] None = Array.Empty<string>();

        public static ComponentMatch Found(IComponent2 component) =>
            new(component, ComponentMatchFailure.None, None, None);

        /// <summary>
        /// NoAssembly exists here but not in ComponentSelection, because a match starts from a
        /// document that may not be an assembly, while a selection starts from an index into an
        /// assembly's root components.
        /// </summary>
        public static readonly ComponentMatch NoAssembly =
            new(null, ComponentMatchFailure.NoAssembly, None, None);

        /// <summary>
        /// Component is null in every result except Found, so callers have to check Failure before
        /// using it.
        /// </summary>
        public static readonly ComponentMatch NoComponents =
            new(null, ComponentMatchFailure.NoComponents, None, None);

        /// <summary>More than one component is this part. Names every instance so they can be told apart.</summary>
        public static ComponentMatch Ambiguous(IReadOnlyList<string> instances) =>
            new(null, ComponentMatchFailure.Ambiguous, instances, None);

        /// <summary>No component is this part. Lists what is present.</summary>
        public static ComponentMatch NotFound(IReadOnlyList<string> available) =>
            new(null, ComponentMatchFailure.NotFound, None, available);
    }
}
