namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;

/// <summary>
/// The outcome of one cross-COM scalar read, classified from SolidWorks' own signals.
/// </summary>
public enum ComReadOutcome
{
    /// <summary>The read returned a value.</summary>
    Value,

    /// <summary>The member exists but SolidWorks reported no value — a default return.</summary>
    NoValue,

    /// <summary>The member is unavailable.</summary>
    MemberMissing,

    /// <summary>The call failed in a way that is neither a value, a default, nor a definitive
    /// absence.</summary>
    Failed,
}
