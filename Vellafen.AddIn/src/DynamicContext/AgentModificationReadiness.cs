/*
 * Picks every registered tool descriptor that has a feature tool and mutates the model, turns each
 * into an Evidence row, and sorts the rows by category and then tool name using ordinal
 * comparison, so the order does not depend on culture. RenderMarkdown calls Build and writes the
 * rows as a Markdown table followed by a total count. Category checks the assembly-only scope
 * first and then applies name rules in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Builds the inventory of registered native tools that mutate the model and renders it as
/// the Markdown document at <see cref="DocumentRelativePath"/>.
/// </summary>
public static class AgentModificationReadiness {
    public const string DocumentRelativePath = "docs/AGENT_MODE_MODIFICATION_READINESS.md";

    /// <summary>
    /// Written in the table's last column when the contract is missing or its primary entity field
    /// is null or empty.
    /// </summary>
    public const string NoPrimaryField = "—";

    public static IReadOnlyList<Evidence> Build() => AgentToolRegistry.All
        .Where(descriptor => descriptor.FeatureTool != null && descriptor.MutatesModel)
        .Select(BuildEvidence)
        .OrderBy(item => item.Category, StringComparer.Ordinal)
        .ThenBy(item => item.Tool, StringComparer.Ordinal)
        .ToList();

    public static string RenderMarkdown() {
        var evidence = Build();
        var text = new StringBuilder();
        text.AppendLine("# Agent Mode Modification Readiness");
        text.AppendLine();
        text.AppendLine("> Generated from `AgentToolRegistry`. Do not hand-edit.");
        text.AppendLine();
        text.AppendLine("Every native tool that mutates the model, the document types its registered scope serves, how many outcome guarantees its contract declares, and the primary input field on that contract.");
        text.AppendLine();
        text.AppendLine("| Tool | Category | Part | Assembly | Declared guarantees | Primary input field |");
        text.AppendLine("| --- | --- | --- | --- | --- | --- |");
        foreach (var item in evidence) {
            text.Append("| `").Append(Escape(item.Tool)).Append("` | ")
                .Append(Escape(item.Category)).Append(" | ")
                .Append(item.PartSupported ? "yes" : "no").Append(" | ")
                .Append(item.AssemblySupported ? "yes" : "no").Append(" | ")
                .Append(item.DeclaredGuarantees).Append(" | ")
                .Append(Escape(item.PrimaryInputField)).AppendLine(" |");
        }
        text.AppendLine();
        text.AppendLine($"Total registered native mutators: **{evidence.Count}**.");
        // AppendLine uses the platform newline, so line endings are normalized to "\n" to make the
        // output identical on every platform.
        return text.ToString().Replace("\r\n", "\n", StringComparison.Ordinal);
    }

    private static Evidence BuildEvidence(AgentToolRegistry.ToolDescriptor descriptor) {
        var name = descriptor.Name;
        var category = Category(name, descriptor.DocumentScope);
        // A null DocumentScope counts as serving both Part and Assembly, so such a tool shows
        // "yes" twice. A null contract gives zero guarantees.
        return new Evidence(
            name,
            category,
            descriptor.DocumentScope?.Serves("Part") ?? true,
            descriptor.DocumentScope?.Serves("Assembly") ?? true,
            descriptor.Contract?.Guarantees.Count ?? 0,
            string.IsNullOrEmpty(descriptor.Contract?.PrimaryEntityField) ? NoPrimaryField : descriptor.Contract!.PrimaryEntityField!);
    }

    // Classifies a tool for the inventory. The first matching rule wins, so the order matters.
    private static string Category(string name, ToolDocumentScope? policy) {
        // Exact, case-sensitive membership test against the listed names.
        bool Is(params string[] names) => names.Contains(name, StringComparer.Ordinal);

        // Every assembly-only tool is an assembly mutator, whatever its name says.
        if (policy is ToolDocumentScope.AssemblyOnly) {
            return "assembly";
        }
        if (name.StartsWith("sketch_", StringComparison.Ordinal)
            || Is("create_sketch", "create_3d_sketch", "add_sketch_relation", "fully_define_sketch")) {
            return "sketch";
        }
        // Checked before the "create_" rule, so "create_hole_wizard" becomes "holes" rather than
        // "feature create".
        if (name.Contains("hole", StringComparison.Ordinal)) {
            return "holes";
        }
        // Also checked before the prefix rules, so a name like "edit_mirror" lands in "patterns"
        // rather than "feature edit".
        if (name.Contains("pattern", StringComparison.Ordinal)
            || name.Contains("mirror", StringComparison.Ordinal)) {
            return "patterns";
        }
        if (name.StartsWith("edit_", StringComparison.Ordinal) || name.StartsWith("set_dimension", StringComparison.Ordinal)) {
            return "feature edit";
        }
        if (name.StartsWith("create_", StringComparison.Ordinal)) {
            return "feature create";
        }
        if (name.StartsWith("delete_", StringComparison.Ordinal) || name.StartsWith("revert_", StringComparison.Ordinal)) {
            return "delete/undo";
        }
        if (name.Contains("suppress", StringComparison.Ordinal)) {
            return "suppression";
        }
        // Any name matching none of the rules above falls into this bucket.
        return "metadata/state";
    }

    /// <summary>
    /// Pipes are escaped so they cannot split a table cell, and line breaks are flattened to stay
    /// within one row. For example, "\r\n" becomes " &lt;br&gt;". A null value becomes an empty
    /// cell.
    /// </summary>
    private static string Escape(string value) => (value ?? "")
        .Replace("|", "\\|", StringComparison.Ordinal)
        .Replace("\r", " ", StringComparison.Ordinal)
        .Replace("\n", "<br>", StringComparison.Ordinal);

    public sealed record Evidence(
        string Tool,
        string Category,
        bool PartSupported,
        bool AssemblySupported,
        int DeclaredGuarantees,
        string PrimaryInputField);
}
