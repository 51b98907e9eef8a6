// Replacement for the xCAD add-in framework (Xarial.XCad, not served): the attributes the add-in class carries.
// (Its description uses System.ComponentModel's DescriptionAttribute.)
namespace Xarial.XCad.Base.Attributes;

/// <summary>The add-in's title as SolidWorks lists it.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class TitleAttribute(string title) : Attribute
{
    public string Title { get; } = title;
}

/// <summary>The add-in's icon: a static property or field named <paramref name="name"/> on <paramref name="resourceType"/>.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class IconAttribute(Type resourceType, string name) : Attribute
{
    public Type ResourceType { get; } = resourceType;
    public string Name { get; } = name;
}
