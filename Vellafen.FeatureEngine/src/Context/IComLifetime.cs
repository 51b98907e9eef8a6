namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Decides whether a reference should be released when the scope that received it ends.
/// </summary>
internal interface IComLifetime
{
    /// <summary>
    /// Whether this scope owns the object.
    /// </summary>
    bool Owns(object? candidate);

    /// <summary>Releases what this scope believes it still owns.</summary>
    void Release(object? owned);
}
