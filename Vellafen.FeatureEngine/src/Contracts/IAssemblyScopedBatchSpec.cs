namespace Vellafen.FeatureEngine.Contracts;

/// <summary>
/// A component-scoped batch that may instead target every component at once.
/// </summary>
public interface IAssemblyScopedBatchSpec : IComponentScopedSpec
{
    /// <summary>True only when the bare "every component" request was made (single selection with no ComponentSelector).</summary>
    bool AllComponents { get; }
}
