// Vellafen.Drawings/Assemblies/ModelSentence.cs
using System.Text.RegularExpressions;
using Vellafen.FeatureEngine.Audit;

namespace Vellafen.Drawings.Contracts;

public static class ModelSentence
{
    static readonly Regex WhitespaceRun = new(@"\s+", RegexOptions.Compiled);

    /// <summary>
    /// Removes paths with LogRedactor.WithoutPaths, collapses each whitespace run to one space and
    /// trims; a null input becomes "". For example, "  a\n\tb  " gives "a b". Text longer than
    /// maxChars is cut and any trailing space left by the cut is trimmed.
    /// </summary>
    public static string Plain(string said, int maxChars)
    {
        string collapsed = WhitespaceRun.Replace(LogRedactor.WithoutPaths(said ?? ""), " ").Trim();
        return collapsed.Length > maxChars ? collapsed[..maxChars].TrimEnd() : collapsed;
    }

    /// <summary>
    /// Normalises a value for comparison: null becomes "", and other values are trimmed and
    /// lower-cased with invariant culture.
    /// </summary>
    public static string Token(string value) => (value ?? "").Trim().ToLowerInvariant();
}
