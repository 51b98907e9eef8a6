/*
 * Parsed rename_batch input: the item list plus a batch-level component path and entity type, each
 * null when absent.
 */
namespace Vellafen.FeatureEngine.Operations.FeatureRenameBatch;

public sealed record FeatureRenameBatchSpec : Contracts.IComponentScopedSpec
{
    public IReadOnlyList<FeatureRenameBatchItem> Renames { get; init; } = [];
    public string? ComponentPath { get; init; }
    public string? EntityType { get; init; }
}
