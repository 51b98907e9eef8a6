using System.Linq;
using System.Text;
using System.Text.Json;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.Equation;

/// <summary>
/// Loose-schema handling for the <c>set_equation</c> tool. Handles the alias keys the model uses,
/// infers the <see cref="EquationKind"/> from the left-hand-side shape, and quotes identifiers on
/// the right-hand side as well so the expression string SolidWorks ends up storing is canonical.
///
/// <code>
/// set_equation(expression=&quot;\&quot;Width\&quot; = 50mm&quot;)            // global variable; kind inferred = global
/// set_equation(expression=&quot;\&quot;D1@Sketch1\&quot; = \&quot;D2@Sketch1\&quot; * 2&quot;, kind=&quot;dimension&quot;)   // dimension-driven
/// set_equation(name=&quot;Width&quot;, expression=&quot;50mm&quot;)              // split shorthand: LHS in name, value/formula in expression
/// set_equation(expression=&quot;Width = 50mm&quot;)                  // bare LHS — auto-quoted to &quot;Width&quot; = 50mm; kind inferred = global
/// set_equation(expression=&quot;\&quot;Height\&quot; = \&quot;Width\&quot; / 2&quot;)       // RHS also quoted to &quot;Width&quot;
/// </code>
/// </summary>
public static class EquationInputNormalizer
{
    private static readonly System.Collections.Generic.HashSet<string> NameKeys = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "name", "lhs", "target", "variable",
        "variableName", "variable_name", "var", "varName", "var_name",
        "globalVariable", "global_variable", "globalName", "global_name",
        "dimension", "dimensionName", "dimension_name", "dimName", "dim_name", "dim",
    };

    private static readonly System.Collections.Generic.HashSet<string> ExpressionKeys = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "expression", "equation", "expr", "formula", "rhs", "definition", "value",
    };

    private static readonly System.Collections.Generic.HashSet<string> KindKeys = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "kind", "type", "equationType", "equation_type", "mode",
    };

    /// <summary>
    /// Returns exactly one of Spec or Failure. Every check here is on the input's shape only;
    /// document-dependent checks happen in the executor.
    /// </summary>
    public static (EquationSpec? Spec, OperationResult? Failure) Parse(string inputJson)
    {
        if (string.IsNullOrWhiteSpace(inputJson))
        {
            return (null, OperationResult.ValidationFailed(
                "set_equation received empty input. Required: expression (e.g. '\"Width\" = 50'). Optional: name, kind (global|dimension|raw)."));
        }

        if (!ToolInputDocument.TryParse(inputJson, "set_equation", out var document, out var invalid))
        {
            return (null, invalid);
        }

        using (document)
        {
            var root = document.RootElement;

            string? name = null;
            string? expression = null;
            string? kindRaw = null;

            // The first supplied alias in each group wins and later aliases for the same slot are
            // ignored. A blank value does not claim the slot, so a later alias can still fill it.
            foreach (var property in OptionalJsonValue.SuppliedProperties(root))
            {
                var key = property.Name;
                if (name is null && NameKeys.Contains(key))
                {
                    var s = JsonScalarReader.ReadString(property.Value);
                    if (!string.IsNullOrWhiteSpace(s)) name = s.Trim();
                }
                else if (expression is null && ExpressionKeys.Contains(key))
                {
                    var s = JsonScalarReader.ReadString(property.Value);
                    if (!string.IsNullOrWhiteSpace(s)) expression = s.Trim();
                }
                else if (kindRaw is null && KindKeys.Contains(key))
                {
                    var s = JsonScalarReader.ReadString(property.Value);
                    if (!string.IsNullOrWhiteSpace(s)) kindRaw = s.Trim();
                }
            }

            if (string.IsNullOrWhiteSpace(expression) && string.IsNullOrWhiteSpace(name))
            {
                return (null, OperationResult.PreconditionFailed(
                    "set_equation requires an 'expression' (e.g. '\"Width\" = 50', or just the value '50' when 'name' is also supplied).",
                    "Example: set_equation(expression=\"\\\"Width\\\" = 50\", kind=\"global\")"));
            }

            // An unrecognised kind is refused rather than inferred, so a typo cannot silently
            // switch between global and dimension handling.
            var explicitKind = ParseKind(kindRaw);
            if (kindRaw is not null && explicitKind is null)
            {
                return (null, OperationResult.ValidationFailed(
                    $"set_equation 'kind' must be one of: global, dimension, raw. Received: '{kindRaw}'."));
            }

            var rawExpr = expression ?? "";
            // This holds the index of the assignment '=', or -1 when there is none. Comparison
            // operators such as '<=' or '==' do not count.
            var hasEquals = FindAssignmentEquals(rawExpr);
            // A bare left-hand side means '=' with only blanks or empty quotes before it. For
            // example, '= 50' gives index 0 and an empty LHS.
            var hasBareLhs = hasEquals >= 0 && StripQuotes(rawExpr.Substring(0, hasEquals)).Length == 0;
            var hasLhsAssignment = hasEquals >= 0 && !hasBareLhs;

            // '= value' with no left-hand side is a half-finished assignment; report it as such rather
            // than as a missing name, so the model supplies the whole assignment instead of a value.
            if (hasBareLhs && string.IsNullOrWhiteSpace(name))
            {
                return (null, OperationResult.ValidationFailed(
                    $"set_equation expression '{rawExpr}' has an empty left-hand side before '='. " +
                    $"Pass the full assignment (e.g. '\"Width\" = 50'), or put the left-hand side in 'name' and the value in 'expression'."));
            }

            // 'raw' kind passes the expression straight to SolidWorks and must already contain '='.
            if (explicitKind == EquationKind.Raw && !hasLhsAssignment)
            {
                return (null, OperationResult.ValidationFailed(
                    "kind='raw' requires the full equation in 'expression' including '=' " +
                    "(e.g. '\"D2@Sketch1\" = \"D1@Sketch1\" + 10'). Raw equations are not auto-quoted."));
            }

            string lhsName;
            string expressionValue;

            if (hasLhsAssignment)
            {
                // Caller gave a full assignment in `expression`.
                expressionValue = rawExpr.Substring(hasEquals + 1).Trim();
                // For example, '"Width" = 50mm' gives lhsName Width and expressionValue 50mm.
                lhsName = StripQuotes(rawExpr.Substring(0, hasEquals).Trim());
                if (expressionValue.Length == 0)
                {
                    return (null, OperationResult.ValidationFailed(
                        $"set_equation expression '{rawExpr}' has nothing after '='. Provide a value or formula (e.g. '\"Width\" = 50')."));
                }
            }
            else
            {
                // Caller gave just a value/formula in `expression`; the name must come from `name`.
                if (string.IsNullOrWhiteSpace(name))
                {
                    return (null, OperationResult.PreconditionFailed(
                        $"set_equation expression '{rawExpr}' must contain '=' (e.g. '\"Width\" = 50'), or pass the variable/dimension name in 'name' and just the value in 'expression'.",
                        "Example: set_equation(name=\"Width\", expression=\"50\", kind=\"global\")"));
                }

                lhsName = StripQuotes(name);
                // With name=Width and expression '= 50', the leading '=' is dropped, so the value
                // is 50 rather than '= 50'.
                expressionValue = hasBareLhs ? rawExpr.Substring(hasEquals + 1).Trim() : rawExpr;
                if (lhsName.Length == 0) return (null, OperationResult.ValidationFailed("set_equation 'name' is empty after removing quotes."));
                if (string.IsNullOrWhiteSpace(expressionValue))
                {
                    return (null, OperationResult.ValidationFailed("set_equation needs a value/formula in 'expression' when 'name' is supplied."));
                }
            }

            // When no kind is given, '@' in the name selects a dimension. For example, D1@Sketch1
            // becomes Dimension and Width becomes Global.
            var kind = explicitKind ?? (lhsName.Contains('@') ? EquationKind.Dimension : EquationKind.Global);
            if (kind == EquationKind.Global && lhsName.Contains('@'))
            {
                return (null, OperationResult.ValidationFailed(
                    $"kind='global' but the name '{lhsName}' looks like a dimension reference (contains '@'). " +
                    $"Use kind='dimension' for dimension-driving equations."));
            }

            if (kind == EquationKind.Dimension && !lhsName.Contains('@'))
            {
                return (null, OperationResult.ValidationFailed(
                    $"kind='dimension' expects a dimension reference like 'D1@Sketch1' (containing '@'); received '{lhsName}'. " +
                    $"Use kind='global' for a global variable."));
            }

            // Canonicalise the expression to the exact string SolidWorks stores for an LHS name.
            string canonical;
            // The raw kind keeps the caller's text exactly, including its quoting and spacing.
            // LhsName still comes from the split above, so an existing equation with that LHS is
            // edited.
            if (kind == EquationKind.Raw)
            {
                // The caller already supplied the complete equation; pass it through verbatim.
                canonical = rawExpr.Trim();
            }
            else
            {
                // The output is always '"lhs" = rhs' with one space on each side of '='. The
                // executor's read-back comparison ignores whitespace, so this spacing is not
                // load-bearing there.
                var quotedRhs = QuoteRhsIdentifiers(expressionValue);
                canonical = '"' + lhsName + "\" = " + quotedRhs;
            }

            return (new EquationSpec { Kind = kind, Expression = canonical, LhsName = lhsName }, null);
        }
    }

    /// <summary>
    /// SolidWorks stores a bare identifier on the right-hand side (e.g. <c>W + H + 3.5mm</c>) verbatim
    /// rather than auto-quoting it, and the read-back comparison then looks like a rejection. Tokenize
    /// the right-hand side and wrap every identifier token in double quotes so the expression matches
    /// SolidWorks' canonical form.
    /// </summary>
    internal static string QuoteRhsIdentifiers(string rhs)
    {
        // Tokens are appended in order with their own text, so only identifiers change. Numbers,
        // operators and whitespace keep the caller's layout.
        var sb = new StringBuilder(rhs.Length + 16);
        foreach (var token in EquationExpressionLexer.Tokenize(rhs))
        {
            if (token.Kind == EquationTokenKind.Identifier)
            {
                sb.Append('"').Append(token.Text).Append('"');
            }
            else
            {
                sb.Append(token.Text);
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// True when the equation's right-hand side is a single numeric token with no unit letters on it —
    /// e.g. <c>"Width" = 12</c> rather than <c>12mm</c>. Such an expression states no unit at all, so
    /// SolidWorks reads the number in whatever the document's own unit system says.
    ///
    /// <para>Any right-hand side with more than one non-blank token — identifiers, operators, functions,
    /// a second number — returns false, as does a single token that is not a number.</para>
    /// </summary>
    public static bool RightHandSideIsBareMagnitude(string expression)
    {
        // An expression with no usable assignment, or an empty side, is never reported as bare.
        // The caller then lets it through.
        if (!TrySplitAssignment(expression, out _, out var rhs)) return false;

        EquationToken soleNumber = default;
        var magnitudes = 0;
        foreach (var token in EquationExpressionLexer.Tokenize(rhs))
        {
            // Whitespace tokens are skipped so that '"W" =  12 ' still counts as one token.
            if (token.Text.Trim().Length == 0) continue;
            // A second non-blank token ends the check at once. '12 + 3' is not bare even though
            // both parts are numbers.
            if (++magnitudes > 1) return false;
            soleNumber = token;
        }

        // A number token carrying letters (12mm) states its unit and is not bare.
        return magnitudes == 1
            && soleNumber.Kind == EquationTokenKind.Number
            && soleNumber.Text.Any(char.IsLetter)
                ? false
                : magnitudes == 1 && soleNumber.Kind == EquationTokenKind.Number;
    }

    /// <summary>
    /// Splits an assignment expression into its left- and right-hand sides at the first '=' that is the
    /// assignment operator. Trimmed. Returns false when there is no usable assignment, so
    /// the caller can stay silent on expressions it cannot read this way.
    /// </summary>
    public static bool TrySplitAssignment(string expression, out string lhs, out string rhs)
    {
        lhs = "";
        rhs = "";
        if (string.IsNullOrWhiteSpace(expression)) return false;

        var idx = FindAssignmentEquals(expression);
        if (idx < 0) return false;

        lhs = expression[..idx].Trim();
        rhs = expression[(idx + 1)..].Trim();
        // An empty side on either part counts as no assignment. '"W" =' and '= 5' both return
        // false.
        return lhs.Length > 0 && rhs.Length > 0;
    }

    /// <summary>
    /// Best-effort extraction of the left-hand-side identifier from an equation string. Unquoted and
    /// trimmed; "" when the equation is empty. Used by the executor to look up an existing equation.
    /// </summary>
    public static string ExtractLhsName(string equation)
    {
        if (string.IsNullOrWhiteSpace(equation)) return "";
        var idx = FindAssignmentEquals(equation);
        // With no assignment '=', the whole string is treated as the LHS. '"Width"' yields Width.
        var lhs = idx >= 0 ? equation[..idx] : equation;
        return StripQuotes(lhs.Trim());
    }

    /// <summary>
    /// Locates the '=' that separates the left- and right-hand sides of the equation: the first '='
    /// outside double quotes and at parenthesis depth zero that is not preceded by '&lt;', '&gt;' or
    /// '!' and not followed by another '='. Quotes are skipped wholesale so '=' inside a quoted
    /// identifier is never mistaken for the assignment, and '=' inside a function argument list
    /// cannot masquerade as the true assignment either.
    /// </summary>
    internal static int FindAssignmentEquals(string expression)
    {
        var inQuotes = false;
        var parenDepth = 0; // '(' raises, ')' lowers; clamped at 0 so unbalanced input degrades.
        for (var i = 0; i < expression.Length; i++)
        {
            var c = expression[i];
            if (c == '"')
            {
                // Quotes toggle without escapes, so an unbalanced quote hides every later '='. In
                // that case the result is -1.
                inQuotes = !inQuotes;
                continue;
            }
            if (inQuotes) continue;

            if (c == '(') { parenDepth++; continue; }
            if (c == ')') { if (parenDepth > 0) parenDepth--; continue; }

            // Only the assignment '=' at top level qualifies.
            if (c == '=' && parenDepth <= 0)
            {
                var prev = i > 0 ? expression[i - 1] : '\0';
                var next = i + 1 < expression.Length ? expression[i + 1] : '\0';
                // '<=', '>=' and '!=' are comparisons, not the assignment.
                if (prev is '<' or '>' or '!') continue;
                // Only the first '=' of '==' is checked here. The second '=' is then preceded by
                // '=', not by '<', '>' or '!', so it can still be returned.
                if (next == '=') continue;
                return i;
            }
        }
        return -1;
    }

    private static string StripQuotes(string s)
    {
        s = s.Trim();
        // Only one matched outer pair of quotes is removed. A value with a lone leading quote is
        // returned with that quote still present.
        if (s.Length >= 2 && s[0] == '"' && s[^1] == '"') s = s[1..^1];
        return s.Trim();
    }

    private static EquationKind? ParseKind(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Matching ignores case and surrounding blanks, so 'Global ' and 'GLOBAL' both map to
        // Global.
        switch (raw.Trim().ToLowerInvariant())
        {
            case "global":
            case "globalvariable":
            case "global_variable":
            case "var":
            case "variable":
                return EquationKind.Global;
            case "dimension":
            case "dim":
            case "dimensiondriven":
            case "dimension_driven":
            case "dimensiondriving":
                return EquationKind.Dimension;
            case "raw":
            case "verbatim":
            case "passthrough":
            case "pass_through":
            case "literal":
                return EquationKind.Raw;
            default:
                return null;
        }
    }
}
