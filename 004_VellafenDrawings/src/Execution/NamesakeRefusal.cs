namespace Vellafen.Drawings.Execution;

/// <summary>
/// Why a model or drawing cannot be opened: another open document already holds its file name,
/// and SolidWorks opens no two files of one name at once.
/// </summary>
/// <param name="FileName">The file name both documents share.</param>
/// <param name="OpenPath">The path of the document already open under that name.</param>
public sealed record NamesakeRefusal(string FileName, string OpenPath)
{
    /// <summary>The refusal as a clause a message goes on from.</summary>
    public string Clause => $"another document named {FileName} is already open in SolidWorks ({OpenPath})";
}
