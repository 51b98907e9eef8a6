/*
 * Checks generated VBA macro text against the tool registry and collects errors and warnings into
 * a MacroValidationResult. Validate rejects blank code first. It then pulls Object.Method(...)
 * calls out with a regex, splits and types their arguments, looks each method up in the registry,
 * and checks signature and document type against the tool definition resolved for the target API
 * year. Text-level precondition checks and year hints follow. Only errors decide IsValid, and an
 * exception thrown partway through becomes a VALIDATION_ERROR entry.
 */
using Vellafen.AddIn.Utils;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System.Text;
using System.Text.RegularExpressions;
using Vellafen.Shared;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Vellafen.AddIn.Core.Registry;

/// <summary>
/// Validates generated VBA macros against the tool registry
/// </summary>
public class MacroValidator
{
    /// <summary>
    /// Every extracted call is looked up here by method name; the constructor guarantees it is
    /// non-null.
    /// </summary>
    private readonly ToolRegistry _registry;

    public MacroValidator(ToolRegistry registry)
    {
        // Rejecting null here lets ValidateApiCall use the registry without a null check.
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
    }

    /// <summary>
    /// Validate VBA code against the registry.
    /// </summary>
    /// <param name="apiTargetYear">
    /// SW API year the checks target.
    /// </param>
    public MacroValidationResult Validate(string vbaCode, string activeDocType, int apiTargetYear = SolidWorksApiTargetYearResolver.DefaultYear)
    {
        // IsValid starts at the bool default false and is only set true at the end of a run that
        // added no errors.
        var result = new MacroValidationResult();

        // Null, empty or whitespace-only code gets a single EMPTY_CODE error and skips extraction
        // and every other check.
        if (string.IsNullOrWhiteSpace(vbaCode))
        {
            result.Errors.Add(new ValidationError
            {
                Type = "EMPTY_CODE",
                Message = "VBA code is empty"
            });
            result.IsValid = false;
            return result;
        }

        try
        {
            // Extract API calls from VBA code
            var extractedCalls = ExtractApiCalls(vbaCode);
            result.ExtractedApiCalls = extractedCalls;

            // Validate each API call
            foreach (var callEntry in extractedCalls)
            {
                // Each distinct Object.Method key is checked once, so repeated calls add at most
                // one set of findings.
                ValidateApiCall(callEntry, activeDocType, result, apiTargetYear);
            }

            // Check for missing preconditions
            ValidatePreconditions(vbaCode, activeDocType, result);
            // Runs after the per-call and precondition checks and only ever adds warnings.
            AppendApiYearObsoleteHints(vbaCode, apiTargetYear, result);

            // Warnings such as UNKNOWN_API or SIGNATURE_MISMATCH never make the result invalid;
            // only entries in Errors do.
            result.IsValid = result.Errors.Count == 0;
        }
        catch (Exception ex)
        {
            // Findings recorded before the exception stay in the result, next to the
            // VALIDATION_ERROR entry.
            Logger.Error("Error during macro validation", ex);
            result.Errors.Add(new ValidationError
            {
                Type = "VALIDATION_ERROR",
                Message = $"Validation failed: {ex.Message}"
            });
            result.IsValid = false;
        }

        return result;
    }

    /// <summary>
    /// Extract API calls from VBA code
    /// </summary>
    private Dictionary<string, object> ExtractApiCalls(string vbaCode)
    {
        // Keys are "Object.Method" exactly as written, compared case-sensitively by the default
        // comparer, so swModel.Foo and SWMODEL.Foo are separate entries; values are ApiCall
        // instances that ValidateApiCall casts back.
        var calls = new Dictionary<string, object>();

        // Pattern: Object.Method(params)
        // Examples: swModel.CreateCutExtrusion2(...), swFeature.Parameter("D1@Base")
        var pattern = @"(\w+)\.(\w+)\s*\([^)]*\)";
        // The [^)]* part stops at the first closing parenthesis, so a match always ends there even
        // when an argument is itself a call.
        var matches = Regex.Matches(vbaCode, pattern, RegexOptions.IgnoreCase);

        foreach (Match match in matches)
        {
            var objectName = match.Groups[1].Value;
            var methodName = match.Groups[2].Value;
            var fullCall = match.Value;
            
            // Extract parameters
            var paramStart = fullCall.IndexOf('(');
            var paramEnd = fullCall.LastIndexOf(')');
            // The regex guarantees both parentheses, so this takes the text between the first '('
            // and the last ')'; swFeature.Parameter("D1@Base") yields "D1@Base" with its quotes.
            var paramString = paramStart >= 0 && paramEnd > paramStart
                ? fullCall.Substring(paramStart + 1, paramEnd - paramStart - 1)
                : "";

            var parameters = ParseParameters(paramString);

            var apiCall = new ApiCall
            {
                ObjectName = objectName,
                MethodName = methodName,
                FullCall = fullCall,
                Parameters = parameters
            };

            var key = $"{objectName}.{methodName}";
            // The first occurrence of a key wins, and later calls to the same method with other
            // arguments are not examined.
            if (!calls.ContainsKey(key))
            {
                calls[key] = apiCall;
            }
        }

        return calls;
    }

    /// <summary>
    /// Parse parameters from a parameter string
    /// </summary>
    private List<ApiParameter> ParseParameters(string paramString)
    {
        var parameters = new List<ApiParameter>();
        
        // An empty argument list gives zero parameters, which is what the parameter-count check
        // compares against.
        if (string.IsNullOrWhiteSpace(paramString))
            return parameters;

        // Simple parameter parser - handles comma-separated values
        var paramList = SplitParameters(paramString);

        // Index advances only for non-blank pieces, so "a,,b" splits into three pieces but yields
        // b at index 1.
        int index = 0;
        foreach (var param in paramList)
        {
            var trimmedParam = param.Trim();
            if (string.IsNullOrWhiteSpace(trimmedParam))
                continue;

            var paramInfo = new ApiParameter
            {
                Index = index++,
                RawValue = trimmedParam,
                Type = InferParameterType(trimmedParam)
            };

            parameters.Add(paramInfo);
        }

        return parameters;
    }

    /// <summary>
    /// Split parameters handling nested parentheses and quotes
    /// </summary>
    private List<string> SplitParameters(string paramString)
    {
        var parameters = new List<string>();
        var current = new StringBuilder();
        // Commas split arguments only at depth 0 and outside quotes, so "Foo(1, 2), \"a,b\""
        // yields "Foo(1, 2)" and " \"a,b\"".
        var depth = 0;
        var inQuotes = false;

        foreach (var c in paramString)
        {
            // A VBA doubled quote inside a string toggles out and straight back in, so "a""b"
            // still ends outside quotes after its final quote.
            if (c == '"' && !inQuotes)
            {
                inQuotes = true;
                current.Append(c);
            }
            else if (c == '"' && inQuotes)
            {
                inQuotes = false;
                current.Append(c);
            }
            else if (c == '(' && !inQuotes)
            {
                depth++;
                current.Append(c);
            }
            else if (c == ')' && !inQuotes)
            {
                depth--;
                current.Append(c);
            }
            else if (c == ',' && depth == 0 && !inQuotes)
            {
                parameters.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(c);
            }
        }

        // A trailing comma leaves nothing to add, so "a," yields just "a".
        if (current.Length > 0)
        {
            parameters.Add(current.ToString());
        }

        return parameters;
    }

    /// <summary>
    /// Infer parameter type from value
    /// </summary>
    private string InferParameterType(string value)
    {
        // Callers pass trimmed text already; trimming again keeps the checks below independent of
        // that.
        value = value.Trim();

        // Order matters: True/False, then quoted text, then Nothing are tried before the numeric
        // readers.
        if (value.Equals("True", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("False", StringComparison.OrdinalIgnoreCase))
            return "bool";

        if (value.StartsWith("\"") && value.EndsWith("\""))
            return "string";

        if (value.Equals("Nothing", StringComparison.OrdinalIgnoreCase))
            return "object";

        // The shared scanner owns the number grammar.
        if (NumberTokens.TryRead(value.Replace("#", ""), out _))
            return "double";

        // Reached only when the double reader rejected the value with '#' characters removed.
        if (NumberTokens.TryReadCount(value, out _))
            return "int";

        // Identifiers, expressions and nested calls all end up here.
        return "unknown";
    }

    /// <summary>
    /// Validate an API call against registry.
    /// </summary>
    private void ValidateApiCall(
        KeyValuePair<string, object> callEntry,
        string activeDocType,
        MacroValidationResult result,
        int apiTargetYear)
    {
        // An entry whose value is not an ApiCall is skipped without a finding.
        var call = callEntry.Value as ApiCall;
        if (call == null) return;

        // Skip common SolidWorks API methods that are valid but not tools
        // SelectByID2, SelectByRay are standard SolidWorks selection APIs
        var commonMethods = new[]
        {
            "SelectByID2", "SelectByRay", "ClearSelection2",
            "CreateDefinition", "CreateFeature"
        };
        
        // The five listed names match case-insensitively and return before the registry lookup, so
        // they produce no findings at all.
        if (commonMethods.Any(m => m.Equals(call.MethodName, StringComparison.OrdinalIgnoreCase)))
            return; // These are valid SolidWorks APIs, not validation errors

        // Try to find tool by API method name
        var tool = _registry.FindToolByApiMethod(call.MethodName);
        // An unregistered method is only a warning, so it cannot make the macro invalid.
        if (tool == null)
        {
            result.Warnings.Add(new ValidationWarning
            {
                Type = "UNKNOWN_API",
                Message = $"Unknown API call: {call.MethodName}. This may not be in the registry."
            });
            return;
        }

        // Both the signature check and the document-type check below use this year-resolved
        // definition, not the raw registry entry.
        var tuYear = ToolDefinitionYearResolver.ResolveForYear(tool, apiTargetYear);

        // Validate method signature if available
        ValidateSignature(call, tuYear, result);

        // Check if document type matches
        var docTypes = tuYear.SolidWorks?.DocTypes;
        // The check is skipped when the list is missing, empty or includes "Any"; otherwise a tool
        // listing only "Part" with activeDocType "Assembly" adds a WRONG_DOC_TYPE error.
        if (docTypes != null && 
            docTypes.Count > 0 &&
            !docTypes.Contains("Any") &&
            !docTypes.Contains(activeDocType))
        {
            result.Errors.Add(new ValidationError
            {
                Type = "WRONG_DOC_TYPE",
                Message = $"Tool {tuYear.ToolId} requires {string.Join("/", docTypes)} document, but active doc is {activeDocType}",
                ToolId = tuYear.ToolId
            });
        }
    }

    private static void AppendApiYearObsoleteHints(
        string vbaCode,
        int apiTargetYear,
        MacroValidationResult result)
    {
        // Only targets at or below the default year get hints; any later year returns at once.
        if (apiTargetYear > SolidWorksApiTargetYearResolver.DefaultYear || string.IsNullOrEmpty(vbaCode))
            return;

        foreach (var (memberToken, hint) in ToolDefinitionYearResolver.ObsoleteHintsFor2020)
        {
            // A plain case-insensitive substring test, so a token inside a comment or string
            // counts too, and each token adds one warning however often it appears.
            if (vbaCode.IndexOf(memberToken, StringComparison.OrdinalIgnoreCase) < 0)
                continue;
            result.Warnings.Add(new ValidationWarning
            {
                Type = "API_YEAR_2020_HINT",
                Message = memberToken + ": " + hint
            });
        }
    }

    /// <summary>
    /// Validate method signature against registry.
    /// </summary>
    private void ValidateSignature(ApiCall call, ToolDefinition tool, MacroValidationResult result)
    {
        // Without a canonical method, neither the name check nor the parameter-count check runs.
        if (tool?.Api == null || string.IsNullOrWhiteSpace(tool.Api.CanonicalMethod))
            return;

        // Parse canonical method to get expected signature
        var canonicalParts = tool.Api.CanonicalMethod.Split('.');
        // "IFeatureManager.FeatureExtrusion3 (...)" splits on '.' to its last part, then on space
        // to "FeatureExtrusion3"; a canonical without '.' just takes its first word.
        var expectedMethodName = canonicalParts.Length > 1 
            ? canonicalParts.Last().Split(' ')[0].Trim() 
            : tool.Api.CanonicalMethod.Split(' ')[0].Trim();

        // Check if method name matches
        if (!call.MethodName.Equals(expectedMethodName, StringComparison.OrdinalIgnoreCase))
        {
            // A mismatch is only a warning; it arises when the registry maps the called method to
            // a tool whose canonical names another method.
            result.Warnings.Add(new ValidationWarning
            {
                Type = "SIGNATURE_MISMATCH",
                Message = $"Method name may not match registry. Expected: {expectedMethodName}, Found: {call.MethodName}",
                ToolId = tool.ToolId
            });
        }

        // Check parameter count (rough estimate from default call vector)
        if (tool.Api.DefaultCallVector != null)
        {
            // Counts parsed non-blank arguments, so a call written Foo(1, , 2) counts 2 against a
            // three-entry call vector and is warned.
            var expectedParamCount = tool.Api.DefaultCallVector.Count;
            if (call.Parameters.Count != expectedParamCount)
            {
                result.Warnings.Add(new ValidationWarning
                {
                    Type = "PARAMETER_COUNT_MISMATCH",
                    Message = $"Parameter count mismatch for {call.MethodName}. Expected: {expectedParamCount}, Found: {call.Parameters.Count}",
                    ToolId = tool.ToolId
                });
            }
        }
    }

    /// <summary>
    /// Validate preconditions (e.g., checks, selection requirements)
    /// </summary>
    private void ValidatePreconditions(string vbaCode, string activeDocType, MacroValidationResult result)
    {
        // Check for missing doc type checks
        if (!vbaCode.Contains("ActiveDoc") && 
            !vbaCode.Contains("swModel") && 
            !vbaCode.Contains("swApp.ActiveDoc"))
        {
            // The three case-sensitive substring tests suppress the warning if any one of them is
            // present.
            result.Warnings.Add(new ValidationWarning
            {
                Type = "MISSING_PRECONDITION_CHECK",
                Message = "Code does not appear to check if ActiveDoc is not null"
            });
        }

        // Check for selection operations without proper clearing
        var hasSelect = Regex.IsMatch(vbaCode, @"SelectByID2|SelectByRay", RegexOptions.IgnoreCase);
        // Unlike the case-insensitive selection regex this test is case-sensitive, and it looks
        // only for presence anywhere, not position before the selection calls.
        var hasClearSelection = vbaCode.Contains("ClearSelection2");
        
        if (hasSelect && !hasClearSelection)
        {
            result.Warnings.Add(new ValidationWarning
            {
                Type = "MISSING_CLEAR_SELECTION",
                Message = "Selection calls found but ClearSelection2 not called before selection"
            });
        }

        // Check for segType filter mismatches (arc/circle filtering):
        // a filter on segType 2 or 3 alongside SetRadius, with no filter on segType 1, is an error.
        try
        {
            // vbaCode is already known non-blank here; the fallback just keeps the regex calls fed
            // a string.
            var src = vbaCode ?? string.Empty;
            var hasGetSketchSegments = Regex.IsMatch(src, @"\bGetSketchSegments\b", RegexOptions.IgnoreCase);
            var hasSetRadius         = Regex.IsMatch(src, @"\bSetRadius\b",         RegexOptions.IgnoreCase);

            if (hasGetSketchSegments && hasSetRadius)
            {
                // The trailing \b makes "segType = 10" or "segType = 12" match none of the three
                // patterns.
                var hasCorrectSegType  = Regex.IsMatch(src, @"\bsegType\b\s*=\s*1\b", RegexOptions.IgnoreCase);
                var hasSegType2        = Regex.IsMatch(src, @"\bsegType\b\s*=\s*2\b", RegexOptions.IgnoreCase);
                var hasSegType3        = Regex.IsMatch(src, @"\bsegType\b\s*=\s*3\b", RegexOptions.IgnoreCase);

                if ((hasSegType2 || hasSegType3) && !hasCorrectSegType)
                {
                    // When both 2 and 3 are filtered, the message names 2.
                    var bad = hasSegType2 ? "2" : "3";
                    result.Errors.Add(new ValidationError
                    {
                        Type = "SKETCH_SEGMENT_TYPE_ARC_WRONG",
                        Message = $"Sketch segment filtering uses segType={bad} while also calling SetRadius. " +
                                  "Arcs/circles from GetSketchSegments use GetType=1 (swSketchARC=1) — stable across SW 2020+. " +
                                  $"segType={bad} will skip circles and cause zero modifications."
                    });
                }
            }
        }
        catch
        {
            // best-effort only — never block legit macros due to regex edge cases
        }
    }
}

/// <summary>
/// Validation result
/// </summary>
public class MacroValidationResult
{
    public bool IsValid { get; set; }
    public List<ValidationError> Errors { get; } = new();
    public List<ValidationWarning> Warnings { get; } = new();
    /// <summary>
    /// Validate replaces this with the extracted calls; it stays empty when the code was blank.
    /// </summary>
    public Dictionary<string, object> ExtractedApiCalls { get; set; } = new();
}

/// <summary>
/// Validation error
/// </summary>
public class ValidationError
{
    public required string Type { get; init; }
    public required string Message { get; init; }
    /// <summary>
    /// Fixed for every error so consumers can tell errors from warnings without checking the type.
    /// </summary>
    public string Severity => "Error";
    public string? ToolId { get; init; }
}

/// <summary>
/// Validation warning
/// </summary>
public class ValidationWarning
{
    public required string Type { get; init; }
    public required string Message { get; init; }
    /// <summary>
    /// Fixed for every warning, matching the Severity on ValidationError.
    /// </summary>
    public string Severity => "Warning";
    public string? ToolId { get; init; }
}

/// <summary>
/// Extracted API call
/// </summary>
internal class ApiCall
{
    public required string ObjectName { get; init; }
    public required string MethodName { get; init; }
    public required string FullCall { get; init; }
    /// <summary>
    /// Holds only non-blank arguments, in the order SplitParameters produced them.
    /// </summary>
    public required List<ApiParameter> Parameters { get; init; }
}

/// <summary>
/// API parameter
/// </summary>
internal class ApiParameter
{
    /// <summary>
    /// Position among non-blank arguments only, so it can differ from the argument's slot in the
    /// written call.
    /// </summary>
    public int Index { get; init; }
    public required string RawValue { get; init; }
    public required string Type { get; init; }
}
