using System.Runtime.InteropServices;
using System.Text.Json;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Dispatch;

/// <summary>
/// Whether a call names the entity it acts on — by an entity-reference input field, by one of
/// the contract's entity aliases, or by the live graphics selection.
/// </summary>
public static class SelectionPreflight
{
    /// <summary>
    /// What each entity-reference field name ends with, compared case-insensitively.
    /// </summary>
    private static readonly string[] EntityRefSuffixes = ["pid", "pids", "selector", "selectors"];

    /// <summary>
    /// Answers from the name alone; the value is judged separately.
    /// </summary>
    public static bool IsEntityRefField(string fieldName)
    {
        if (string.IsNullOrEmpty(fieldName)) { return false; }

        // Trailing index digits are an array convention (`line2Pid`, `bodyPid_2`) — strip them
        // and any underscore separator before matching the suffix.
        var end = fieldName.Length;
        // Strips digits and underscores together from the end, so "bodyPid_2" becomes "bodyPid"
        // and "line2Pid" stays as is; a name made only of digits and underscores becomes empty and
        // matches nothing.
        while (end > 0 && (char.IsDigit(fieldName[end - 1]) || fieldName[end - 1] == '_'))
        {
            end--;
        }

        var core = fieldName.AsSpan(0, end);
        foreach (var suffix in EntityRefSuffixes)
        {
            // Plain suffix test, so any name ending in "pid" counts, for example "rapid".
            if (core.EndsWith(suffix.AsSpan(), StringComparison.OrdinalIgnoreCase)) { return true; }
        }
        return false;
    }

    /// <summary>
    /// True when the call is met — by an input field (<see cref="InputProvidesEntityReference"/>)
    /// or by the graphics selection. The input is checked first; the live selection is read only
    /// when no input field names an entity.
    /// </summary>
    public static bool IsRequirementMet(IModelDoc2 doc, string? inputJson, NativeToolContract contract) =>
        InputProvidesEntityReference(inputJson, contract.EntityInputAliases)
        || HasActiveGraphicsSelection(doc);

    /// <summary>
    /// Whether the raw input arguments carry an explicit entity reference.
    ///
    /// A field counts when its name is an entity-reference name or one of
    /// <paramref name="entityAliases"/>, and its value is a non-blank string, <c>true</c> (the
    /// "use what is selected" spelling), or an array holding at least one non-blank string.
    /// </summary>
    public static bool InputProvidesEntityReference(
        string? inputJson,
        IReadOnlyCollection<string>? entityAliases = null)
    {
        if (string.IsNullOrWhiteSpace(inputJson)) { return false; }

        try
        {
            // Parsed with the shared tool-input options so this check accepts the same bodies the
            // tool itself reads.
            using var document = JsonDocument.Parse(inputJson, ToolInputDocument.Options);
            if (document.RootElement.ValueKind != JsonValueKind.Object) { return false; }

            foreach (var property in document.RootElement.EnumerateObject())
            {
                var named = IsEntityRefField(property.Name)
                    // Compatibility spellings the contract declares as entity aliases.
                    || (entityAliases is not null && entityAliases.Contains(property.Name));
                if (!named) { continue; }
                // The first qualifying field settles it; a named field holding blank or false is
                // skipped, not taken as a refusal.
                if (NamesAnEntity(property.Value)) { return true; }
            }
            return false;
        }
        catch
        {
            // Malformed input counts as naming nothing, which lets the caller fall back to the
            // live selection.
            return false;
        }
    }

    /// <summary>
    /// True when the model has ANY selected entity. Some edits are explicit-selection only
    /// by nature: closing a profile vertex onto a selected line does not name WHICH vertex —
    /// two open sketch endpoints coincide at one point, so no coordinate statement can
    /// separate them. Reading the live selection decides it. Any trouble reading the
    /// selection is treated as "none" rather than failing the edit.
    /// </summary>
    public static bool HasActiveGraphicsSelection(IModelDoc2 doc)
    {
        try
        {
            // -1 asks for the count across all selection marks, so any selected entity satisfies
            // the call.
            return doc.SelectionManager is ISelectionMgr selectionManager
                && selectionManager.GetSelectedObjectCount2(-1) > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Whether the value names at least one entity, however the caller spelled it.</summary>
    private static bool NamesAnEntity(JsonElement value) =>
        value.ValueKind switch
        {
            JsonValueKind.String => !string.IsNullOrWhiteSpace(value.GetString()),
            // The "use what is selected" spelling.
            JsonValueKind.True => true,
            JsonValueKind.Array => value.EnumerateArray().Any(element =>
                element.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(element.GetString())),
            _ => false,
        };
}
