using Vellafen.Drawings.Model;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// The configuration a drawing was made for, as one shape for both sides of the toolchain.
/// </summary>
/// <param name="Name">The configuration by the name it wears in its own file; never empty.</param>
/// <param name="InTheFileName">Whether the drawing wears that name in its file, and so carries it in its title.</param>
public sealed record DrawnConfiguration(string Name, bool InTheFileName)
{
    /// <summary>The configuration's name where the drawing's file carries it; otherwise <c>null</c>.</summary>
    public string NameInTheFile => InTheFileName ? Name : null;

    /// <summary>
    /// The name with the configuration appended in parentheses, where the drawing's file carries it.
    /// </summary>
    public static string Named(string name, DrawnConfiguration drawn)
        => drawn?.NameInTheFile is { } suffix ? $"{name} ({suffix})" : name;
}
