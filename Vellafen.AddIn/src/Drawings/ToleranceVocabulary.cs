namespace Vellafen.AddIn.Core.Drawings;

/// <summary>The name of a dimension's tolerance type, from the SolidWorks constant the read
/// reports.</summary>
public static class ToleranceVocabulary
{
    /// <summary>
    /// Each number maps to one fixed lower-case name; 0, negatives and unknown values fall to
    /// "none", so a new constant needs its own arm here.
    /// </summary>
    public static string Name(int toleranceType) => toleranceType switch
    {
        1 => "basic",
        2 => "bilateral",
        3 => "limit",
        4 => "symmetric",
        5 => "minimum",
        6 => "maximum",
        7 => "fit",
        8 => "fit_with_tolerance",
        9 => "fit_tolerance_only",
        10 => "block",
        11 => "general",
        // No tolerance, and any value this build does not know.
        _ => "none",
    };
}
