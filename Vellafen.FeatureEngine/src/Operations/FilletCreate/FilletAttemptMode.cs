namespace Vellafen.FeatureEngine.Operations.FilletCreate;

/// <summary>Whether a fillet attempt is kept or only probed.</summary>
public enum FilletAttemptMode
{
    Keep,
    Probe,
}
