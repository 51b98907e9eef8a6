/*
 * Scales hole-owned sketch dimensions in a SolidWorks model by a factor. CollectDimensionEquations
 * picks the non-global equations whose left side contains '@' and belongs to one of the owner
 * names. ScaleOwnedEquations then handles each one. If its right side is a bare global name, that
 * global is scaled, at most once per batch or call, tracked in a thread-static set. Otherwise the
 * equation itself is rewritten as (old right side) * factor. Each write is read back and checked,
 * the first error ends the loop with the partial list, and EvaluateAll runs once at the end.
 */
using System.Globalization;
using System.Linq;
using Vellafen.FeatureEngine.Operations.Equation;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Scale driving sketch dimensions inside the active model.
/// Simple <c>X = GlobalName</c> sketch equations are scaled by rewriting the global
/// they reference; other owned sketch equations are rewritten in place.
/// </summary>
internal static class HoleEquationScale
{
    /// <summary>
    /// Null outside a batch. While a batch is open, every ScaleOwnedEquations call on this thread
    /// shares it, so a global reached through several holes is scaled only once. Other threads see
    /// their own value.
    /// </summary>
    [ThreadStatic]
    private static HashSet<string>? _batchScaledGlobals;

    /// <summary>
    /// Index is the equation-manager slot, Lhs the extracted left-side name, Expression the full
    /// raw equation text, and Value the evaluated value, or 0 when reading it failed.
    /// </summary>
    internal readonly record struct SketchEquation(int Index, string Lhs, string Expression, double Value);

    /// <summary>
    /// Multiple holes can resolve to the same driving global. Share a batch so we
    /// scale it ×factor once per Place, not once per hole.
    /// </summary>
    internal static IDisposable BeginRelativeScaleBatch()
    {
        // When a batch is already open, a nested call gets the no-op disposable, so only the
        // outermost Dispose clears the set and ends the batch.
        if (_batchScaledGlobals is not null) return Noop.Instance;
        _batchScaledGlobals = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        return new BatchClear();
    }

    /// <summary>
    /// Returns an empty list when the document, the owner list or the equation manager is missing
    /// or fails. It also skips any slot that throws, so callers cannot tell "none owned" from
    /// "unreadable".
    /// </summary>
    internal static List<SketchEquation> CollectDimensionEquations(IModelDoc2 doc, params string[] ownerNames)
    {
        var result = new List<SketchEquation>();
        if (doc is null || ownerNames is null || ownerNames.Length == 0) return result;

        IEquationMgr? mgr;
        try { mgr = doc.GetEquationMgr() as IEquationMgr; }
        catch { return result; }
        if (mgr is null) return result;

        int count;
        try { count = mgr.GetCount(); }
        catch { return result; }

        for (int i = 0; i < count; i++)
        {
            try
            {
                if (mgr.get_GlobalVariable(i)) continue;

                string raw = mgr.get_Equation(i) ?? "";
                if (raw.Length == 0) continue;

                string lhs = EquationInputNormalizer.ExtractLhsName(raw);
                // Requiring '@' limits this to dimension-style names such as D1@Sketch1.
                if (lhs.Length == 0 || lhs.IndexOf('@') < 0) continue;

                bool owned = ownerNames.Any(owner => EquationName.IsOwnedBy(lhs, owner));
                if (!owned) continue;

                double value = 0;
                try { value = mgr.get_Value(i); }
                catch { /* keep 0 */ }

                result.Add(new SketchEquation(i, lhs, raw, value));
            }
            catch { /* skip unreadable slots */ }
        }

        return result;
    }

    /// <summary>
    /// Rewrite RHS as <c>({prior RHS}) * factor</c>, preserving the assignment operator
    /// and left side (e.g. <c>"…Circle@Sketch1" = 0.125in</c> → multiply prior RHS).
    /// </summary>
    internal static string? BuildScaledExpression(string existingExpression, double factor)
    {
        if (string.IsNullOrWhiteSpace(existingExpression) || factor <= 0 || double.IsNaN(factor))
            return null;

        // A factor within 1e-12 of 1 returns the trimmed text without splitting, so even an
        // equation that cannot be split passes.
        if (Math.Abs(factor - 1.0) < 1e-12)
            return existingExpression.Trim();

        if (!EquationInputNormalizer.TrySplitAssignment(existingExpression, out string lhs, out string rhs))
            return null;

        // The invariant culture keeps '.' as the decimal mark. For example, factor 0.5 on
        // `"D1@Sketch1" = 0.125in` yields `"D1@Sketch1" = (0.125in) * 0.5`.
        string factorText = factor.ToString("G15", CultureInfo.InvariantCulture);
        return $"{lhs} = ({rhs}) * {factorText}";
    }

    /// <summary>
    /// If a sketch equation RHS is only a bare identifier (e.g.
    /// <c>"Circle@Sketch1" = "HoleRadius"</c>), that identifier names a global variable.
    /// </summary>
    internal static bool TryParseSimpleGlobalReference(string rhs, out string globalName)
    {
        globalName = "";
        if (string.IsNullOrWhiteSpace(rhs)) return false;
        string s = rhs.Trim();
        // Surrounding quotes are stripped, so `"HoleRadius"` becomes HoleRadius. A name with '@'
        // refers to another dimension, not a global, and is rejected.
        if (s.Length >= 2 && s[0] == '"' && s[^1] == '"')
            s = s[1..^1].Trim();
        if (s.Length == 0) return false;
        if (s.IndexOf('@') >= 0) return false;
        if (!IsSimpleIdentifier(s)) return false;
        globalName = s;
        return true;
    }

    /// <summary>
    /// Multiply the sketch dimensions whose left side is owned by the hole by
    /// <paramref name="factor"/> (e.g. radius ×0.5). Sketch-local dimensions are rewritten
    /// on the equation manager; sketch equations that alias a global are scaled on that
    /// global instead.
    /// </summary>
    internal static (IReadOnlyList<string> Scaled, string? Error) ScaleOwnedEquations(
        IModelDoc2 doc, double factor, params string[] ownerNames)
    {
        var scaled = new List<string>();
        // A factor of 1 returns at once without touching the document. A non-positive or NaN
        // factor reaches BuildScaledExpression, which returns null, and the result is a "Cannot
        // scale" error.
        if (Math.Abs(factor - 1.0) < 1e-12) return (scaled, null);

        var owned = CollectDimensionEquations(doc, ownerNames);
        if (owned.Count == 0) return (scaled, null);

        IEquationMgr? mgr;
        try { mgr = doc.GetEquationMgr() as IEquationMgr; }
        catch (Exception ex) { return (scaled, $"GetEquationMgr failed: {ex.Message}"); }
        if (mgr is null) return (scaled, "GetEquationMgr returned null.");

        // Outside a batch a fresh set is used per call, so duplicates are only caught within this
        // one call.
        var scaledGlobals = _batchScaledGlobals ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // This text is used only in the report and keeps at most three decimals. Factor 0.33333 is
        // listed as ×0.333, while the equation itself gets the G15 text.
        string factorText = factor.ToString("0.###", CultureInfo.InvariantCulture);

        foreach (var sketchEq in owned)
        {
            EquationInputNormalizer.TrySplitAssignment(sketchEq.Expression, out _, out string rhs);

            if (TryParseSimpleGlobalReference(rhs, out string globalName))
            {
                if (!scaledGlobals.Contains(globalName))
                {
                    string? err = ScaleEquationByLhs(mgr, globalName, factor, globalVariable: true);
                    // An error returns at once. Rewrites made earlier in the loop stay in place,
                    // and EvaluateAll is not run.
                    if (err is not null) return (scaled, err);
                    scaledGlobals.Add(globalName);
                    scaled.Add($"{globalName} ×{factorText} (drives {sketchEq.Lhs})");
                }
                else
                {
                    scaled.Add($"{sketchEq.Lhs} via {globalName} (already ×{factorText})");
                }
                continue;
            }

            string? eqErr = SetScaledEquation(
                mgr, sketchEq.Index, sketchEq.Expression, sketchEq.Lhs, factor);
            if (eqErr is not null) return (scaled, eqErr);

            scaled.Add($"{sketchEq.Lhs} ×{factorText}");
        }

        // Evaluation runs once, after every rewrite, so all scaled values are recomputed together.
        try { mgr.EvaluateAll(); }
        catch (Exception ex) { return (scaled, $"EvaluateAll failed after equation scale: {ex.Message}"); }

        return (scaled, null);
    }

    /// <summary>
    /// Rewrites the first slot whose global flag matches and whose left-side name equals lhsName,
    /// ignoring case. Slots that throw are skipped.
    /// </summary>
    private static string? ScaleEquationByLhs(IEquationMgr mgr, string lhsName, double factor, bool globalVariable)
    {
        int count;
        try { count = mgr.GetCount(); }
        catch (Exception ex) { return $"GetCount failed while scaling '{lhsName}': {ex.Message}"; }

        for (int i = 0; i < count; i++)
        {
            try
            {
                // With globalVariable true only global rows are considered, so a sketch equation
                // with the same left name is not rewritten by mistake.
                if (mgr.get_GlobalVariable(i) != globalVariable) continue;
                string raw = mgr.get_Equation(i) ?? "";
                if (raw.Length == 0) continue;
                if (!string.Equals(
                        EquationInputNormalizer.ExtractLhsName(raw),
                        lhsName,
                        StringComparison.OrdinalIgnoreCase))
                    continue;
                return SetScaledEquation(mgr, i, raw, lhsName, factor);
            }
            catch { /* try next slot */ }
        }

        return globalVariable
            ? $"Global variable '{lhsName}' was not found in the equation manager."
            : $"Equation '{lhsName}' was not found in the equation manager.";
    }

    private static string? SetScaledEquation(
        IEquationMgr mgr, int index, string existingExpression, string lhsForError, double factor)
    {
        string? scaled = BuildScaledExpression(existingExpression, factor);
        if (scaled is null)
            return $"Cannot scale equation '{lhsForError}'.";

        try { mgr.set_Equation(index, scaled); }
        catch (Exception ex)
        {
            return $"Failed to set equation for '{lhsForError}': {ex.Message}";
        }

        string afterEq;
        try { afterEq = mgr.get_Equation(index) ?? ""; }
        catch { afterEq = ""; }
        // The read-back is compared after removing all whitespace and ignoring case, so a change
        // in spacing by the manager is not reported as a failed write.
        if (!ExpressionsMatch(afterEq, scaled))
            return $"Equation for '{lhsForError}' did not stick (read '{afterEq}', wanted '{scaled}').";

        return null;
    }

    private sealed class BatchClear : IDisposable
    {
        private bool _disposed;
        public void Dispose()
        {
            // Dispose is idempotent, so a second call cannot clear a batch opened later on the
            // same thread.
            if (_disposed) return;
            _disposed = true;
            _batchScaledGlobals = null;
        }
    }

    private sealed class Noop : IDisposable
    {
        internal static readonly Noop Instance = new();
        public void Dispose() { }
    }

    /// <summary>
    /// The first character must be a letter or underscore, and the rest letters, digits,
    /// underscores or hyphens. For example, "Hole-Dia" passes and "2x" fails.
    /// </summary>
    private static bool IsSimpleIdentifier(string s)
    {
        if (s.Length == 0) return false;
        char c0 = s[0];
        if (!char.IsLetter(c0) && c0 != '_') return false;
        for (int i = 1; i < s.Length; i++)
        {
            char c = s[i];
            if (!char.IsLetterOrDigit(c) && c != '_' && c != '-') return false;
        }
        return true;
    }

    private static bool ExpressionsMatch(string a, string b)
    {
        // Splitting with a null separator array splits on every whitespace character, and Concat
        // rejoins the pieces with none.
        static string Squash(string s) => string.Concat(s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return string.Equals(Squash(a), Squash(b), StringComparison.OrdinalIgnoreCase);
    }
}
