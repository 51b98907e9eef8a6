namespace Vellafen.Drawings.Contracts.Agent;

/// <summary>
/// A list that goes in front of the model as English, and the marker that holds its entries apart.
/// </summary>
public static class ModelFacingList
{
    /// <summary>The characters the list's entries are written between.</summary>
    public const string Separator = ", ";

    /// <summary>The items written in order, <see cref="Separator"/>-apart, each rendered as is.</summary>
    public static string Of(IEnumerable<string> items) => string.Join(Separator, items);
}
