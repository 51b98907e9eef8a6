namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>What a build step does to the model.</summary>
public enum BuildStepKind
{
    Action,
    Inspection,
    MandatoryVerification,
}
