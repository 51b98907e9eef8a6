using Vellafen.Drawings.Contracts.Program;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// The role key of a detail and the subject kind it is assigned when none is supplied.
/// </summary>
public static class DetailRoleKeys
{
    /// <summary>The role key for a subject kind: `detail(component)`, `detail(view)` or
    /// `detail(configuration)`.</summary>
    public static string Of(string subjectKind) => $"detail({subjectKind})";

    /// <summary>The detail's subject kind, defaulting to `component` when the target
    /// carries none.</summary>
    public static string SubjectOf(DetailTarget? target) =>
        string.IsNullOrEmpty(target?.FeatureType) ? "component" : target.FeatureType!;
}
