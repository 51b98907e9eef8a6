namespace Vellafen.Drawings.Learning;

/// <summary>Vocabulary for what follows a dimension's value.</summary>
public static class DimensionSuffixClasses
{
    public const string None = "none";

    public const string Abbreviation = "abbreviation";

    public const string Prose = "prose";
}

/// <summary>Vocabulary for how a dimension's value is written.</summary>
public static class DimensionValueStyles
{
    public const string Fraction = "fraction";

    public const string Decimal = "decimal";

    public const string Integer = "integer";

    public const string Unreadable = "unreadable";
}

/// <summary>Vocabulary for the kind of a note with a leader.</summary>
public static class LeaderedNoteKinds
{
    /// <summary>
    /// Same strings as AnnotationClasses.ComponentLabel and ProcessNote, but held as separate
    /// constants, so change both together.
    /// </summary>
    public const string ComponentLabel = "component_label";

    public const string ProcessNote = "process_note";
}

/// <summary>Vocabulary for the state of a stored reading.</summary>
public static class StoredReadingStates
{
    public const string Running = "running";

    public const string Done = "done";

    public const string Failed = "failed";
}
