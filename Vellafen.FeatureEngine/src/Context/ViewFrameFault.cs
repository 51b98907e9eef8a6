namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// A fault <see cref="ModelViewFrame"/> met while reading, restoring or checking a model view's
/// navigation state.
/// </summary>
public sealed record ViewFrameFault(ViewFrameStage Stage, string Setting, string Detail);
