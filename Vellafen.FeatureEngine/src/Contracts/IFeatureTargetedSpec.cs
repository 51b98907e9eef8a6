namespace Vellafen.FeatureEngine.Contracts;

/// <summary>
/// The target name as the CALLER typed it, distinct from anything the operator
/// overwrites with the live instance's canonical name after a match.
/// </summary>
public interface IFeatureTargetedSpec
{
    /// <summary>
    /// The name kept exactly as typed, for messages and matching, even after the operator learns
    /// the canonical name.
    /// </summary>
    string TargetFeatureName { get; }
}
