using System;
using System.Collections.Generic;
using System.Text;
using Vellafen.FeatureEngine.Base;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Walks a document's feature tree for the rows SolidWorks itself has flagged, and turns each
/// into a <see cref="FeatureErrorInfo"/> the rest of the assistant can reason about.
/// The traversal lives in <see cref="Vellafen.FeatureEngine.Base.FeatureTreeErrorWalk"/>.
/// </summary>
public static class FeatureErrorScan
{
    /// <summary>
    /// Flagged features from the tree, bounded by the walk's own limits.
    /// </summary>
    public static System.Collections.Generic.List<FeatureErrorInfo> Collect(
        IModelDoc2 doc,
        int maxIssues,
        int maxDepth,
        out bool truncated)
    {
        List<FeatureErrorInfo> issues = new List<FeatureErrorInfo>();
        // The 4000 passed here is a fixed argument of the walk that callers cannot change;
        // truncated is set by the walk alone.
        foreach (FeatureErrorRecord record in FeatureTreeErrorWalk.Collect(doc, maxIssues, maxDepth, out truncated, 4000))
        {
            // Rows keep the walk's order, and duplicate records are not merged.
            issues.Add(new FeatureErrorInfo(record.Name, record.TypeName, record.Code, record.IsWarning));
        }
        return issues;
    }

    /// <summary>
    /// Name for a feature error, derived from the SolidWorks enum rather than a hand-kept
    /// table, so a value the enum cannot name still comes back as text rather than an
    /// empty string.
    /// </summary>
    public static string Describe(int errorCode)
    {
        // Enum.GetName returns null for a value with no named member, which the fallback text
        // below covers.
        string? name = System.Enum.GetName(typeof(swFeatureError_e), errorCode);
        return name is null
            ? $"unrecognized feature error (code {errorCode})"
            : PrettifyEnumName(name);
    }

    /// <summary>
    /// "swFeatureErrorRebuildError" → "Rebuild Error".
    /// </summary>
    internal static string PrettifyEnumName(string enumName)
    {
        string stripped = enumName;
        // Prefixes are tried longest first and only one is stripped, so "sw" never eats the start
        // of a name that a longer prefix already matched.
        foreach (string prefix in new[] { "swFeatureError", "swSketchError", "sw" })
        {
            // The length check keeps a name equal to a bare prefix unchanged rather than turning
            // it into an empty string.
            if (stripped.StartsWith(prefix, StringComparison.Ordinal) && stripped.Length > prefix.Length)
            {
                stripped = stripped.Substring(prefix.Length);
                break;
            }
        }

        StringBuilder sb = new StringBuilder(stripped.Length + 8);
        for (int i = 0; i < stripped.Length; i++)
        {
            // Break before an upper-case letter that opens a word, but not inside a run of
            // capitals, so an acronym stays whole.
            if (i > 0 && char.IsUpper(stripped[i]) && char.IsLower(stripped[i - 1]))
            {
                sb.Append(' ');
            }
            sb.Append(stripped[i]);
        }
        return sb.ToString();
    }
}
