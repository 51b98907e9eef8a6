/*
 * Immutable description of one feature-tree element; Name, TypeName and Order must be set in the
 * initializer, the other fields are optional, and Label builds a display name from the component
 * and feature names.
 */
using System.Collections.Generic;

namespace Vellafen.FeatureEngine.Context
{
    /// <summary>
    /// Выбранный пользователем элемент FeatureManager дерева — контекст задачи «создать
    /// параметрическое семейство».
    /// </summary>
    public sealed record ParametricFeature
    {
        public required string Name { get; init; }

        public required string TypeName { get; init; }

        public required int Order { get; init; }

        public string? Pid { get; init; }

        public bool? Suppressed { get; init; }

        public string? RolledBack { get; init; }

        public string? ErrorState { get; init; }

        public string? SketchPlane { get; init; }

        public string? ComponentName { get; init; }

        /// <summary>
        /// Parents, Facts and Tags default to empty arrays when not set, so they can be enumerated
        /// without a null check.
        /// </summary>
        public IReadOnlyList<string> Parents { get; init; } = System.Array.Empty<string>();

        public IReadOnlyList<string> Facts { get; init; } = System.Array.Empty<string>();

        public IReadOnlyList<string> Tags { get; init; } = System.Array.Empty<string>();

        public double[]? CentroidMm { get; init; }

        public double[]? BoxMm { get; init; }

        /// <summary>
        /// For example, ComponentName "Base" and Name "Cut1" give "Base/Cut1"; a null or empty
        /// ComponentName gives just Name.
        /// </summary>
        public string? Label => ComponentName is { Length: > 0 } n ? $"{n}/{Name}" : Name;
    }
}
