namespace Vellafen.FeatureEngine.Contracts;

/// <summary>
/// Component presence and scope: an empty <see cref="ComponentPath"/> means a part
/// document, so consumers branch on content rather than on the document's physical type.
/// </summary>
public interface IComponentScopedSpec
{
    /// <summary>
    /// Empty means a part document. Callers test for emptiness rather than for the document's type.
    /// </summary>
    string ComponentPath { get; }
}
