namespace Vellafen.Drawings.Contracts;

/// <summary><see cref="Supplied.Text"/> as an extension on the text itself.</summary>
public static class SuppliedText
{
    /// <summary>The text when it holds anything but white space, otherwise null.</summary>
    public static string? Text(this string? value) => Supplied.Text(value);
}
