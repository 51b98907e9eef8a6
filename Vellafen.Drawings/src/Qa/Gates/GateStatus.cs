namespace Vellafen.Drawings.Qa.Gates;

/// <summary>
/// How a gate's comparison came out. Unmeasured is distinct from fail: it means a required
/// extraction field was absent, not that the scheme was found to hold or break.
/// </summary>
public enum GateStatus
{
    /// <summary>The comparison was made and the scheme was found to hold.</summary>
    Pass,

    /// <summary>The comparison was made and the scheme was found to break.</summary>
    Fail,

    /// <summary>A required extraction field was absent, so no comparison was made at all.</summary>
    Unmeasured,

    /// <summary>The gate does not apply to this drawing.</summary>
    NotApplicable,

    /// <summary>The comparison was made and found a fault worth a reader's notice that does not break the scheme.</summary>
    Warn,
}

/// <summary>
/// Which floor a gate compares an extracted measured value against.
/// </summary>
public enum TextFloor
{
    /// <summary>A single length, against an absolute floor.</summary>
    Absolute,

    /// <summary>
    /// A ratio of two lengths carried in one document style, so no physical floor applies.
    /// </summary>
    DocumentStyle,

    /// <summary>No floor: the text is another drafter's, judged as it stands.</summary>
    None,
}
