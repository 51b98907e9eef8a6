namespace Vellafen.Shared;

/// <summary>How a model caches a prompt prefix.</summary>
public enum CachingControl
{
    None,
    ImplicitPrefix,
    ExplicitCachePoints,
}
