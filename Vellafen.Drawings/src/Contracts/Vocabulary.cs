namespace Vellafen.Drawings.Contracts;

/// <summary>Vocabulary for the <c>input_type</c> of extraction metadata.</summary>
public static class ExtractionInputs
{
    /// <summary>Produced from the live application.</summary>
    public const string LiveRead = "live_read";

    /// <summary>Read back from a stored extraction record.</summary>
    public const string StoredRecord = "stored_record";

    /// <summary>Derived from a document.</summary>
    public const string Document = "document";
}

/// <summary>JSON Schema vocabulary: the primitive data types of the format.</summary>
public static class JsonSchemaTypes
{
    /// <summary>A text value.</summary>
    public const string String = "string";

    /// <summary>A real number.</summary>
    public const string Number = "number";

    /// <summary>A whole number.</summary>
    public const string Integer = "integer";

    /// <summary>A truth value.</summary>
    public const string Boolean = "boolean";

    /// <summary>An ordered sequence of values.</summary>
    public const string Array = "array";

    /// <summary>A mapping of named fields to values.</summary>
    public const string Object = "object";
}

/// <summary>JSON Schema vocabulary: the reserved keywords written into a schema document.</summary>
public static class JsonSchemaKeywords
{
    /// <summary>The keyword that names a node's primitive type.</summary>
    public const string Type = "type";

    /// <summary>The keyword that holds a node's named property schemas.</summary>
    public const string Properties = "properties";

    /// <summary>The keyword that lists the property names a node must carry.</summary>
    public const string Required = "required";

    /// <summary>The keyword that holds a node's element schema.</summary>
    public const string Items = "items";

    /// <summary>The keyword that pins a node to a fixed set of values.</summary>
    public const string Enum = "enum";

    /// <summary>The keyword that attaches free prose to a schema node.</summary>
    public const string Description = "description";

    /// <summary>The keyword that lets a node match any one of several schemas.</summary>
    public const string AnyOf = "anyOf";

    /// <summary>The keyword whose value is a reference to another schema.</summary>
    public const string Ref = "$ref";
}

/// <summary>The fault a length value produces once moved.</summary>
public enum LengthMoveFault
{
    /// <summary>No fault was observed.</summary>
    None,

    /// <summary>Moving the value struck its own rendered text.</summary>
    StrikesItsText,

    /// <summary>Moving the value ran its line into its own view.</summary>
    RunsItsLineIntoItsView,

    /// <summary>Moving the value ran its line further across the part.</summary>
    RunsItsLineFurtherAcrossThePart,
}

/// <summary>Vocabulary for a process note's semantic class.</summary>
public static class ProcessNoteClasses
{
    /// <summary>A welding process call.</summary>
    public const string Weld = "weld";

    /// <summary>A forming operation.</summary>
    public const string Forming = "forming";

    /// <summary>A fastening operation.</summary>
    public const string Fastening = "fastening";

    /// <summary>A finishing operation.</summary>
    public const string Finish = "finish";

    /// <summary>A fit call.</summary>
    public const string Fit = "fit";

    /// <summary>A note not yet classified.</summary>
    public const string Unclassified = "unclassified";
}

/// <summary>Vocabulary for where a weld symbol carries its size.</summary>
public static class WeldSizeSlots
{
    /// <summary>The size is carried by the text placed above the symbol's left.</summary>
    public const string AboveLeftText = "above_left_text";

    /// <summary>The size is carried by the text placed below the symbol's left.</summary>
    public const string BelowLeftText = "below_left_text";

    /// <summary>The size is carried by a linked property.</summary>
    public const string LinkedProperty = "linked_property";

    /// <summary>The symbol carries no size.</summary>
    public const string Absent = "absent";
}

/// <summary>Vocabulary for a text run's case.</summary>
public static class TextCases
{
    /// <summary>Every cased character is upper case.</summary>
    public const string Upper = "upper";

    /// <summary>Every cased character is lower case.</summary>
    public const string Lower = "lower";

    /// <summary>Every word is initial-capitalised.</summary>
    public const string Title = "title";

    /// <summary>None of the above.</summary>
    public const string Mixed = "mixed";
}

/// <summary>Vocabulary for where a child view is placed on its sheet relative to its parent.</summary>
public enum ViewPlacement
{
    /// <summary>The child is placed to the right of its parent.</summary>
    Right,

    /// <summary>The child is placed to the left of its parent.</summary>
    Left,

    /// <summary>The child is placed above its parent.</summary>
    Above,

    /// <summary>The child is placed below its parent.</summary>
    Below,

    /// <summary>Above, as a side of the parent is named.</summary>
    Top = Above,

    /// <summary>Below, as a side of the parent is named.</summary>
    Bottom = Below,
}

/// <summary>Vocabulary for the <c>kind</c> of a view-owned drawn symbol.</summary>
public static class ViewSymbolKinds
{
    /// <summary>A block instance.</summary>
    public const string Block = "block";

    /// <summary>A custom symbol.</summary>
    public const string CustomSymbol = "custom_symbol";

    /// <summary>A revision cloud.</summary>
    public const string RevisionCloud = "revision_cloud";

    /// <summary>A multi-jog leader.</summary>
    public const string MultiJogLeader = "multi_jog_leader";

    /// <summary>A cosmetic thread.</summary>
    public const string CosmeticThread = "cosmetic_thread";

    /// <summary>A dowel pin symbol.</summary>
    public const string DowelSymbol = "dowel_symbol";

    /// <summary>A center-of-mass marker.</summary>
    public const string CenterOfMass = "center_of_mass";
}
