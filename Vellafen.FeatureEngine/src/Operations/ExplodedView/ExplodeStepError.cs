namespace Vellafen.FeatureEngine.Operations.ExplodedView;

/// <summary>
/// The status codes SolidWorks reports for an explode step, and their meaning in words.
/// </summary>
public static class ExplodeStepError
{
    /// <summary>The status code of a step that succeeded. Anything else is a per-step verdict.</summary>
    public const int Successful = 0;

    /// <summary>Turns the explode step status code into words.</summary>
    public static string Describe(int code) => code switch
    {
        0 => "succeeded",
        2 => "SolidWorks reports no active exploded view, so the step had nowhere to go",
        3 => "SolidWorks saw no components in the selection, so there was nothing to move",
        5 => "the Explode PropertyManager is open in SolidWorks — close it and retry",
        6 => "a component is being edited in the context of the assembly — return to the assembly and retry",
        4 => "SolidWorks rejected the rotation axis for this step",
        1 => "SolidWorks refused the step",
        _ => $"SolidWorks returned an unrecognized error code ({code})",
    };
}
