using System;
using System.Collections.Generic;

namespace Vellafen.FeatureEngine.Context
{
    /// <summary>
    /// The zero-based index of a component among an assembly's root components, or why
    /// none could be chosen — most importantly when more than one of them is a copy of
    /// the named part.
    /// </summary>
    public readonly record struct ComponentSelection(
        int Index,
        ComponentMatchFailure Failure,
        IReadOnlyList<string> AmbiguousInstances,
        IReadOnlyList<string> AvailableInstances)
    {
        /// <summary>
        /// One shared empty array, so the success and failure results allocate no lists.
        /// </summary>
        static readonly string[] None = Array.Empty<string>();

        public static ComponentSelection Found(int index) =>
            new(index, ComponentMatchFailure.None, None, None);

        /// <summary>
        /// Index -1 marks every failure; only Found carries a usable index.
        /// </summary>
        public static readonly ComponentSelection NoComponents =
            new(-1, ComponentMatchFailure.NoComponents, None, None);

        /// <summary>
        /// Only Ambiguous fills AmbiguousInstances and only NotFound fills AvailableInstances; the
        /// other list is always empty.
        /// </summary>
        public static ComponentSelection Ambiguous(IReadOnlyList<string> instances) =>
            new(-1, ComponentMatchFailure.Ambiguous, instances, None);

        public static ComponentSelection NotFound(IReadOnlyList<string> available) =>
            new(-1, ComponentMatchFailure.NotFound, None, available);
    }
}
