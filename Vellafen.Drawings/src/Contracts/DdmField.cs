namespace Vellafen.Drawings.Contracts;

/// <summary>
/// One element of a drawing template's dynamic data model.
/// </summary>
public abstract class DdmField
{
    /// <summary>
    /// Private protected, so only subclasses in this assembly can create fields; values are fixed
    /// at construction.
    /// </summary>
    private protected DdmField(DdmElementKind kind, string name, DdmValueShape shape, bool placement)
    {
        Kind = kind;
        Name = name;
        Shape = shape;
        Placement = placement;
    }

    /// <summary>What the element is declared as. See <see cref="DdmElementKind"/>.</summary>
    public DdmElementKind Kind { get; }

    /// <summary>The exact element name.</summary>
    public string Name { get; }

    /// <summary>The shape of the field's values.</summary>
    public DdmValueShape Shape { get; }

    /// <summary>
    /// <see langword="true"/> for the placement fields.
    /// </summary>
    public bool Placement { get; }

    /// <summary>
    /// Returns the bare element name, so string interpolation and debugger views show only the
    /// name.
    /// </summary>
    public override string ToString() => Name;
}
