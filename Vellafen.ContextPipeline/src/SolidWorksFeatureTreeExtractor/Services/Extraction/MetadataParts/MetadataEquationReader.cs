using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Operations.Equation;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Vellafen.Shared;
using SolidWorks.Interop.sldworks;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction.MetadataParts;

/// <summary>
///     Equation / global-variable extraction lifted off <see cref="MetadataExtractor" />.
///     The assignment split and name extraction are delegated to
///     <see cref="Vellafen.FeatureEngine.Operations.Equation.EquationInputNormalizer" />.
/// </summary>
internal static class MetadataEquationReader
{
    /// <summary>
    /// Order matters: "m" precedes "mm"-free tests only by position, so "mm" and "cm" are tried
    /// before "m", and a value like "10mm" matches "mm" first.
    /// </summary>
    private static readonly string[] UnitSuffixes = ["mm", "cm", "m", "in", "ft", "kg", "g", "lb", "oz", "deg", "rad"];

    public static void ExtractEquations(IModelDoc2 doc, MetadataModel metadata)
    {
        try
        {
            var equationMgr = ComReleaseScope.Own(doc.GetEquationMgr());
            if (equationMgr is null)
            {
                metadata.Equations = [];
                metadata.GlobalVariables = [];
                return;
            }

            // Both lists are reset on every call so a second extraction does not append to earlier
            // results.
            metadata.Equations = [];
            metadata.GlobalVariables = [];

            var equationCount = equationMgr.GetCount();
            for (var i = 0; i < equationCount; i++)
                try
                {
                    var expression = equationMgr.get_Equation(i);
                    if (string.IsNullOrEmpty(expression))
                        continue;

                    var isGlobal = equationMgr.get_GlobalVariable(i);
                    var dependentDims = ExtractDependentDimensions(expression);

                    metadata.Equations.Add(new EquationModel
                    {
                        Expression = expression,
                        IsGlobal = isGlobal,
                        Order = i + 1,
                        DependentDimensions = dependentDims
                    });

                    if (isGlobal)
                        try
                        {
                            // Prefer the captured Value when the doc has it, then fall back to parsing it out of the expression string.
                            string name = null;
                            var value = 0.0;
                            string units = null;

                            // Read the equation's COM Value; stays 0 when it cannot be read.
                            try
                            {
                                // Value stays 0 when unreadable, which is indistinguishable from a
                                // real zero; the text parse below only overrides a 0.
                                var comValue = ComInteropHelpers.SafeInvokeObject(equationMgr, "Value", i);
                                if (comValue is not null)
                                {
                                    if (comValue is double dbl)
                                        value = dbl;
                                    else if (NumberTokens.TryRead(comValue.ToString(), out var strValue))
                                        value = strValue;
                                }
                            }
                            catch
                            {
                            }

                            // Parse from the expression text; fall back to the captured value when nothing reads.
                            if (string.IsNullOrEmpty(name))
                            {
                                var parsed = ParseGlobalVariableFromExpression(expression);
                                if (parsed is not null)
                                {
                                    name = parsed.Value.name;
                                    // The parsed literal replaces the captured value only when
                                    // that value is exactly 0.
                                    if (value == 0.0 && parsed.Value.value is not null)
                                        value = parsed.Value.value.Value;
                                }
                            }

                            // Derive units from a unit-bearing number in the expression; absent when the expression is unitless.
                            units = ExtractUnitsFromExpression(expression);

                            // A global variable without a parsable name is dropped, though its
                            // equation is still listed.
                            if (!string.IsNullOrEmpty(name))
                                metadata.GlobalVariables.Add(new GlobalVariableModel
                                {
                                    Name = name,
                                    Value = value,
                                    Units = units
                                });
                        }
                        catch
                        {
                        }
                }
                catch
                {
                }
        }
        catch
        {
            metadata.Equations = [];
            metadata.GlobalVariables = [];
        }
    }

    private static List<string> ExtractDependentDimensions(string expression)
    {
        var dependentDims = new List<string>();

        try
        {
            var parts = expression.Split('=');
            if (parts.Length >= 1)
            {
                // Left-hand side identifies the variable / dimension the equation owns; surface as the first dependent dimension.
                var lhs = parts[0].Trim();

                if (lhs.StartsWith("\"") && lhs.EndsWith("\""))
                    lhs = lhs.Substring(1, lhs.Length - 2);

                // Any non-empty left-hand side is added, so the list holds at most one entry: the
                // unquoted left side, such as Width for "\"Width\" = 50".
                if (lhs.Contains("@") || lhs.StartsWith("D") || lhs.StartsWith("R") || !string.IsNullOrEmpty(lhs))
                    dependentDims.Add(lhs);
            }
        }
        catch
        {
        }

        return dependentDims;
    }

    /// <summary>
    ///     Carve a global variable name + optional captured value out of a raw
    ///     <c>"NAME" = value [unit]</c> expression. Returns null when the expression cannot be split into an assignment.
    /// </summary>
    internal static (string name, double? value)? ParseGlobalVariableFromExpression(string expression)
    {
        if (!EquationInputNormalizer.TrySplitAssignment(expression, out _, out var rawValueExpr))
            return null;

        var name = EquationInputNormalizer.ExtractLhsName(expression);
        if (string.IsNullOrEmpty(name))
            return null;

        // Carry the bare number when the rhs is a single unit-suffixed literal.
        foreach (var suffix in UnitSuffixes)
            if (rawValueExpr.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) &&
                NumberTokens.TryRead(rawValueExpr[..^suffix.Length].Trim(),
                                     out var withSuffix))
                return (name, withSuffix);

        return (name, NumberTokens.TryRead(rawValueExpr, out var parsed) ? parsed : null);
    }

    /// <summary>
    ///     Extract a unit string (mm, cm, in, deg, ...) that follows a number in the expression, or null when none is present.
    /// </summary>
    internal static string ExtractUnitsFromExpression(string expression)
    {
        foreach (var suffix in UnitSuffixes)
        {
            // Matches the first suffix in list order anywhere after a digit, so "25 mm" reports
            // mm, and any number followed by "m" reports m.
            var pattern = @"\d+\.?\d*\s*" + Regex.Escape(suffix);
            if (Regex.IsMatch(expression, pattern, RegexOptions.IgnoreCase))
                return suffix;
        }

        return null;
    }
}
