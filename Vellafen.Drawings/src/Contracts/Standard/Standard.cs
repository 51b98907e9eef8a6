namespace Vellafen.Drawings.Contracts.Standard;

/// <summary>The field names of an artifact's retype record.</summary>
public static class ArtifactRetypeFields
{
    /// <summary>
    /// Record field names are camelCase, unlike the snake_case vocabulary values, and must match
    /// the record's spelling exactly.
    /// </summary>
    public const string ArtifactId = "artifactId";

    public const string PartType = "partType";

    public const string PartTypeSource = "partTypeSource";

    public const string DrawnModel = "drawnModel";

    public const string Retyped = "retyped";
}

/// <summary>Why the defaults in use are the ones they are.</summary>
public enum DefaultsBecause
{
    /// <summary>
    /// The numbers are pinned: adding or reordering members must not shift them, or a stored number
    /// reads back as another reason. The same holds for the other numbered enums in this file.
    /// </summary>
    Chosen = 0,

    NoReference = 1,

    NonePicked = 2,

    Unread = 3,

    // The names the chat gives the same reasons.
    Declined = Chosen,
    OneReference = NonePicked,
    NothingReadOfTheFamily = Unread,
}

/// <summary>The codes a drawing-standard question is asked under.</summary>
public static class DrawingStandardAskCodes
{
    public const string NoReferenceOfType = "RC-NO-REFERENCE-OF-TYPE";

    public const string ChooseReference = "RC-CHOOSE-REFERENCE";
}

/// <summary>Why a reference was chosen.</summary>
public enum ReferenceChoiceReason
{
    Answered = 0,

    SameModel = 1,

    MirrorSource = 2,

    OnlyOne = 3,

    /// <summary>The part is a standard part's mirror, so it is drawn from its source's reference.</summary>
    StandardPart = MirrorSource,
}

/// <summary>The channels a rule comes in by.</summary>
public static class RuleChannels
{
    public const string Copy = "copy";

    public const string Learn = "learn";
}

/// <summary>Where a rule's value came from.</summary>
public static class RuleProvenances
{
    public const string Measured = "measured";

    public const string Copied = "copied";

    public const string Learned = "learned";

    public const string Inferred = "inferred";

    public const string Ai = "ai";

    public const string User = "user";
}

/// <summary>How much a rule's value varies.</summary>
public static class RuleVariabilities
{
    public const string Fixed = "fixed";

    public const string Conditional = "conditional";

    public const string Variable = "variable";

    public const string Unknown = "unknown";
}

/// <summary>The field names of a per-type default.</summary>
public static class TypeDefaultFields
{
    public const string StandardId = "standardId";

    public const string PartType = "partType";

    public const string Value = "value";
}

/// <summary>What is done with a part type that has no answer.</summary>
public enum UnansweredPartTypes
{
    Ask = 0,

    DrawWithDefaults = 1,

    /// <summary>A turn that leaves nothing unanswered asks, as <see cref="DrawingStandardAsking.OnATurn"/> does.</summary>
    None = Ask,
}
