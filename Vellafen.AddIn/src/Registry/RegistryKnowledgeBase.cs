/*
 * Turns the tools held by a ToolRegistry into plain-text reference blocks for a language model, at
 * four levels of detail: a full summary grouped by category, one tool in depth, a
 * one-line-per-tool list, and the tools for one document type. Every method except
 * GenerateCompactToolList first passes each tool through
 * ToolDefinitionYearResolver.ResolveForYear, so the printed sections come from the api_by_year
 * entry for the target year when one exists. The registry reference is the only shared state, and
 * each call builds a fresh StringBuilder. Lines end with an explicit '\n' rather than AppendLine,
 * so the text uses LF line breaks on every platform.
 */
using System;
using System.Text;
using System.Linq;

namespace Vellafen.AddIn.Core.Registry
{
    /// <summary>
    /// Generates LLM-friendly context from the tool registry
    /// </summary>
    public class RegistryKnowledgeBase
    {
        /// <summary>
        /// Set once in the constructor and never reassigned, so every generator reads the same
        /// registry.
        /// </summary>
        private readonly ToolRegistry _registry;

        public RegistryKnowledgeBase(ToolRegistry registry)
        {
            // Rejecting null here lets every method below call _registry without a null check.
            _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        }

        /// <summary>
        /// Generate comprehensive LLM summary of all available tools
        /// </summary>
        public string GenerateLLMSummary(int apiTargetYear = SolidWorksApiTargetYearResolver.DefaultYear)
        {
            var summary = new StringBuilder();

            summary.Append("SOLIDWORKS API REGISTRY - Verified Signatures").Append('\n');
            summary.Append("==============================================").Append('\n');
            summary.Append('\n');
            // This prints the requested year. Each tool's own "API Year" line comes from its
            // resolved solidworks section, so the two differ when a tool has no slice for this
            // year.
            summary.Append($"Documentation target: SolidWorks API year {apiTargetYear}.").Append('\n');
            summary.Append("Use these verified API signatures when generating macros.").Append('\n');
            summary.Append("You MUST use the exact signatures shown below.").Append('\n');
            summary.Append('\n');

            // Group tools by category
            var categories = _registry.GetAllTools()
                .GroupBy(t => t.Category)
                .OrderBy(g => g.Key);

            // Categories sort with the default string comparer. Tools with a null Category fall
            // into one group that sorts first and prints as a bare ":" header.
            foreach (var category in categories)
            {
                summary.Append($"{category.Key}:").Append('\n');
                summary.Append('\n');

                // Sorting uses the base row's ToolId. Resolution cannot change it, because the
                // merged definition always copies ToolId from the base.
                foreach (var tool0 in category.OrderBy(t => t.ToolId))
                {
                    // When the tool has no api_by_year entry whose key resolves to apiTargetYear,
                    // the base definition is returned unchanged.
                    var tool = ToolDefinitionYearResolver.ResolveForYear(tool0, apiTargetYear);

                    summary.Append($"Tool: {tool.ToolId}").Append('\n');
                    summary.Append($"  Label: {tool.UiLabel}").Append('\n');
                // Null-conditional access keeps a missing section from throwing. A tool with no
                // purpose still gets the line, printed as "  Purpose: " with nothing after it.
                summary.Append($"  Purpose: {tool.Purpose?.OneLiner}").Append('\n');
                summary.Append($"  Doc Type: {tool.SolidWorks?.DocType}").Append('\n');
                summary.Append($"  API Year: {tool.SolidWorks?.ApiYear}").Append('\n');
                summary.Append($"  Units: {tool.SolidWorks?.Units}").Append('\n');

                // The header is written only when the list has at least one entry, so an empty or
                // absent list adds nothing.
                if (tool.Preconditions?.MustBeTrue != null && tool.Preconditions.MustBeTrue.Any())
                {
                    summary.Append("  Preconditions:").Append('\n');
                    foreach (var pre in tool.Preconditions.MustBeTrue)
                        summary.Append($"    - {pre}").Append('\n');
                }

                summary.Append($"  API Method: {tool.Api?.CanonicalMethod}").Append('\n');
                // CallSignature wins when it is non-empty. Otherwise PropertySignature is used,
                // and when both are empty the Signature line is left out.
                var sig = !string.IsNullOrEmpty(tool.Api?.CallSignature) ? tool.Api.CallSignature : tool.Api?.PropertySignature;
                if (!string.IsNullOrEmpty(sig))
                    summary.Append($"  Signature: {sig}").Append('\n');

                if (!string.IsNullOrEmpty(tool.Api?.Note))
                    summary.Append($"  ⚠️ NOTE: {tool.Api.Note}").Append('\n');

                // Comparing with true also covers a null Api, since the null-conditional result is
                // then null rather than false.
                if (tool.Api?.Verified == true)
                    summary.Append($"  ✓ Verified: {tool.Api.VerifiedDate} ({tool.Api.VerifiedSource})").Append('\n');

                if (tool.Validation?.SignatureChecks != null && tool.Validation.SignatureChecks.Any())
                {
                    summary.Append("  Signature Checks:").Append('\n');
                    foreach (var check in tool.Validation.SignatureChecks)
                        summary.Append($"    - {check}").Append('\n');
                }

                if (!string.IsNullOrEmpty(tool.Api?.VbaExample))
                {
                    summary.Append("  VBA Example:").Append('\n');
                    summary.Append($"    {tool.Api.VbaExample}").Append('\n');
                }

                // Only the first example is shown in the summary. GenerateDetailedReference prints
                // all of them.
                if (tool.Examples != null && tool.Examples.Any())
                {
                    var example = tool.Examples[0];
                    summary.Append($"  Example: {example.Name}").Append('\n');
                    if (!string.IsNullOrEmpty(example.VbaCode))
                    {
                        // Show first 15 lines of example
                        var lines = example.VbaCode.Split('\n');
                        foreach (var line in lines.Take(15))
                            summary.Append($"    {line}").Append('\n');
                        if (lines.Length > 15)
                            summary.Append($"    ... ({lines.Length - 15} more lines)").Append('\n');
                    }
                }

                    // A blank line separates one tool block from the next.
                    summary.Append('\n');
                }
            }

            return summary.ToString();
        }

        /// <summary>
        /// Generate detailed reference for a specific tool
        /// </summary>
        public string GenerateDetailedReference(string toolId, int apiTargetYear = SolidWorksApiTargetYearResolver.DefaultYear)
        {
            // An unknown id produces a readable message instead of an exception, so the caller
            // always receives a string.
            var tool0 = _registry.GetTool(toolId);
            if (tool0 == null)
                return $"Tool not found: {toolId}";

            var tool = ToolDefinitionYearResolver.ResolveForYear(tool0, apiTargetYear);

            var reference = new StringBuilder();

            reference.Append($"DETAILED REFERENCE: {tool.ToolId}").Append('\n');
            reference.Append(new string('=', 60)).Append('\n');
            reference.Append('\n');

            reference.Append($"DOCUMENTATION TARGET: SolidWorks API year {apiTargetYear}").Append('\n');
            // The check runs on the unmerged tool0 because a merged definition has ApiByYear set
            // to null and would always report no slice.
            if (ToolDefinitionYearResolver.HasYearSlice(tool0, apiTargetYear))
                reference.Append("Registry merge: api_by_year slice applied for this year.").Append('\n');
            else
                reference.Append("Registry merge: no api_by_year slice for this year — showing base tool row (check solidworks.api_year metadata in JSON).")
                    .Append('\n');
            reference.Append('\n');

            reference.Append($"UI Label: {tool.UiLabel}").Append('\n');
            reference.Append($"Category: {tool.Category}").Append('\n');
            reference.Append($"Purpose: {tool.Purpose?.OneLiner}").Append('\n');

            if (tool.Purpose?.TypicalUse != null && tool.Purpose.TypicalUse.Any())
                reference.Append($"Typical Use: {string.Join(", ", tool.Purpose.TypicalUse)}").Append('\n');

            reference.Append('\n');

            reference.Append("SOLIDWORKS INFO:").Append('\n');
            reference.Append($"  Document Type: {tool.SolidWorks?.DocType}").Append('\n');
            reference.Append($"  API Year: {tool.SolidWorks?.ApiYear}").Append('\n');
            reference.Append($"  Units: {tool.SolidWorks?.Units}").Append('\n');
            if (!string.IsNullOrEmpty(tool.SolidWorks?.MinVersion))
                reference.Append($"  Min Version: {tool.SolidWorks.MinVersion}").Append('\n');

            reference.Append('\n');

            reference.Append("PRECONDITIONS:").Append('\n');
            // The PRECONDITIONS header is written even when both lists are absent, so the section
            // may appear with no entries under it.
            if (tool.Preconditions?.MustBeTrue != null)
                foreach (var pre in tool.Preconditions.MustBeTrue)
                    reference.Append($"  MUST: {pre}").Append('\n');

            if (tool.Preconditions?.RecommendedChecks != null)
                foreach (var check in tool.Preconditions.RecommendedChecks)
                    reference.Append($"  RECOMMENDED: {check}").Append('\n');

            reference.Append('\n');

            reference.Append("API SIGNATURE:").Append('\n');
            reference.Append($"  Method: {tool.Api?.CanonicalMethod}").Append('\n');
            var signature = !string.IsNullOrEmpty(tool.Api?.CallSignature) ? tool.Api.CallSignature : tool.Api?.PropertySignature;
            if (!string.IsNullOrEmpty(signature))
                reference.Append($"  Signature: {signature}").Append('\n');

            if (!string.IsNullOrEmpty(tool.Api?.Note))
                reference.Append($"  ⚠️ NOTE: {tool.Api.Note}").Append('\n');

            if (tool.Api?.Verified == true)
            {
                reference.Append($"  Verified: Yes ({tool.Api.VerifiedDate})").Append('\n');
                reference.Append($"  Source: {tool.Api.VerifiedSource}").Append('\n');
            }

            if (tool.Validation?.SignatureChecks != null && tool.Validation.SignatureChecks.Any())
            {
                reference.Append('\n');
                reference.Append("SIGNATURE CHECKS:").Append('\n');
                foreach (var check in tool.Validation.SignatureChecks)
                    reference.Append($"  - {check}").Append('\n');
            }

            // Parameters appear in the dictionary's enumeration order, not sorted by Index.
            if (tool.Api?.ParameterMapping != null && tool.Api.ParameterMapping.Any())
            {
                reference.Append('\n');
                reference.Append("PARAMETER MAPPING:").Append('\n');

                foreach (var param in tool.Api.ParameterMapping)
                {
                    reference.Append($"  {param.Key}:").Append('\n');
                    reference.Append($"    Index: {param.Value.Index}").Append('\n');
                    reference.Append($"    Type: {param.Value.Type}").Append('\n');

                    // The range is printed whenever Min is set. A null Max then prints as nothing
                    // after the dash, for example "Range: 0 - ".
                    if (param.Value.Min.HasValue)
                        reference.Append($"    Range: {param.Value.Min} - {param.Value.Max}").Append('\n');

                    // Labels are printed only inside a non-empty Enum, so labels without enum
                    // values are skipped.
                    if (param.Value.Enum != null && param.Value.Enum.Any())
                    {
                        reference.Append($"    Enum: {string.Join(", ", param.Value.Enum)}").Append('\n');
                        if (param.Value.EnumLabels != null && param.Value.EnumLabels.Any())
                            reference.Append($"    Labels: {string.Join(", ", param.Value.EnumLabels)}").Append('\n');
                    }
                }
            }

            if (!string.IsNullOrEmpty(tool.Api?.VbaExample))
            {
                reference.Append('\n');
                reference.Append("VBA EXAMPLE:").Append('\n');
                // The example is appended unindented and in full, unlike the summary, which
                // indents the example and truncates it.
                reference.Append(tool.Api.VbaExample).Append('\n');
            }

            if (tool.Examples != null && tool.Examples.Any())
            {
                reference.Append('\n');
                reference.Append("EXAMPLES:").Append('\n');
                // Every example is printed with its complete code, with no 15-line cap.
                foreach (var ex in tool.Examples)
                {
                    reference.Append($"  {ex.Name}:").Append('\n');
                    if (!string.IsNullOrEmpty(ex.VbaCode))
                    {
                        reference.Append(ex.VbaCode).Append('\n');
                    }
                    if (ex.Inputs != null && ex.Inputs.Any())
                    {
                        reference.Append("  Inputs:").Append('\n');
                        foreach (var input in ex.Inputs)
                            reference.Append($"    {input.Key}: {input.Value}").Append('\n');
                    }
                    reference.Append('\n');
                }
            }

            if (tool.ErrorHandling?.CommonErrors != null && tool.ErrorHandling.CommonErrors.Any())
            {
                reference.Append('\n');
                reference.Append("ERROR HANDLING:").Append('\n');
                foreach (var error in tool.ErrorHandling.CommonErrors)
                {
                    reference.Append($"  {error.Error}:").Append('\n');
                    reference.Append($"    Fix: {error.Fix}").Append('\n');
                }
            }

            return reference.ToString();
        }

        /// <summary>
        /// Generate compact tool list for quick reference
        /// </summary>
        public string GenerateCompactToolList()
        {
            // No year resolution happens here, so each one-liner comes from the base row even when
            // a slice overrides the purpose.
            var list = new StringBuilder();

            list.Append("AVAILABLE TOOLS (Quick Reference):").Append('\n');
            list.Append('\n');

            var categories = _registry.GetAllTools()
                .GroupBy(t => t.Category)
                .OrderBy(g => g.Key);

            foreach (var category in categories)
            {
                list.Append($"{category.Key}:").Append('\n');
                foreach (var tool in category.OrderBy(t => t.ToolId))
                    list.Append($"  {tool.ToolId} - {tool.Purpose?.OneLiner}").Append('\n');
                list.Append('\n');
            }

            return list.ToString();
        }

        /// <summary>
        /// Generate context for specific document type
        /// </summary>
        public string GenerateContextForDocType(string docType, int apiTargetYear = SolidWorksApiTargetYearResolver.DefaultYear)
        {
            // Matching on docType is done inside ToolRegistry. This method only orders and formats
            // what comes back.
            var tools0 = _registry.GetToolsByDocType(docType);

            if (!tools0.Any())
                return $"No tools available for document type: {docType}";

            var context = new StringBuilder();

            context.Append($"TOOLS AVAILABLE FOR {docType} DOCUMENTS (API year {apiTargetYear}):").Append('\n');
            context.Append('\n');

            // The output is one flat list ordered by category and then id, with no category
            // headers.
            foreach (var tool0 in tools0.OrderBy(t => t.Category).ThenBy(t => t.ToolId))
            {
                var tool = ToolDefinitionYearResolver.ResolveForYear(tool0, apiTargetYear);

                context.Append($"{tool.ToolId}: {tool.Purpose?.OneLiner}").Append('\n');
                context.Append($"  API: {tool.Api?.CanonicalMethod}").Append('\n');

                var sig = !string.IsNullOrEmpty(tool.Api?.CallSignature) ? tool.Api.CallSignature : tool.Api?.PropertySignature;
                if (!string.IsNullOrEmpty(sig))
                    context.Append($"  Signature: {sig}").Append('\n');

                if (!string.IsNullOrEmpty(tool.Api?.Note))
                    context.Append($"  ⚠️ NOTE: {tool.Api.Note}").Append('\n');

                if (tool.Validation?.SignatureChecks != null && tool.Validation.SignatureChecks.Any())
                {
                    context.Append("  Signature Checks:").Append('\n');
                    foreach (var check in tool.Validation.SignatureChecks)
                        context.Append($"    - {check}").Append('\n');
                }

                // The example sits on the same line as its label, so any following lines of a
                // multi-line example print unindented.
                if (!string.IsNullOrEmpty(tool.Api?.VbaExample))
                    context.Append($"  Example: {tool.Api.VbaExample}").Append('\n');

                context.Append('\n');
            }

            return context.ToString();
        }
    }
}
