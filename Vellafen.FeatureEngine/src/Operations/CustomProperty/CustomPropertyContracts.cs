/*
 * Declares the static tool contract for set_custom_property: usage guidance, preconditions and
 * guarantees, the output shape, four error codes with recovery advice, usage notes, and a JSON
 * input schema. The feature tool's Contract property returns this one shared instance, and the
 * executor's results match its error codes: PreconditionFailed for a non-Part/Assembly document or
 * an unknown configuration, ValidationFailed for a missing name or a value the type rejects,
 * SilentFailure when the Get6 read-back finds nothing, and Error for COM exceptions, linked
 * properties and unexpected API results.
 */
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.CustomProperty;

/// <summary>
/// Typed tool contract for <c>set_custom_property</c> — the design-intent metadata write.
/// </summary>
public static class CustomPropertyContracts
{
    /// <summary>
    /// As a static readonly field, the contract is built once when the type initializes and is
    /// shared by every caller. The schema lists only 'name' as required; the rule that 'value' is
    /// needed unless delete=true lives only in the anyOf_note string, not as a schema constraint.
    /// Deleting an absent property succeeds with no change, because the executor reads the prior
    /// value before it calls Delete2. When the stored type differs from the requested one, the
    /// executor deletes and re-adds the property, so "replaces its value" also covers a type
    /// change. An empty "" value is a real write that blanks the property.
    /// </summary>
    public static readonly NativeToolContract SetCustomProperty = new()
    {
        UseWhen = "Read/write a custom property (design-intent metadata) on the active Part or Assembly. " +
                  "These are the columns a BOM and a title block read, so give each DISTINCT part a part " +
                  "number and a description before calling a build finished; N identical instances share " +
                  "one number.",
        DocType = null,                     // works for both Part and Assembly
        RequiresSelection = false,          // properties are file-wide / config-wide, not entity-bound
        PrimaryEntityField = "name",
        EntityResolutionHint =
            "No selection required — properties live on the document itself or on a named configuration.",
        StaticPreconditions = new[]
        {
            "Active document must be a Part (.sldprt) or Assembly (.sldasm).",
            "'value' must parse as the declared 'type'.",
            "A non-empty 'configuration' must be an existing configuration in the document.",
        },
        Guarantees = new[]
        {
            "Adds the property if missing, or replaces its value if present (file-wide or config-specific).",
            "The write is read back (Get6) to confirm it persisted — no rebuild is performed (metadata change).",
        },
        OutputShape = "{ success: bool, featureName: string (the property name), " +
                      "userFacingMessage: string, warnings: string[], durationMs: int }",
        ErrorTypes = new[]
        {
            new ErrorTypeSpec(
                "PRECONDITION_FAILED",
                "Active document is not a Part/Assembly, or the requested configuration does not exist.",
                "Read userFacingMessage. For a bad configuration, call list_configurations() and retry with a valid name, or omit configuration."),
            new ErrorTypeSpec(
                "VALIDATION_FAILED",
                "Missing name; missing value without delete=true; unknown type; or a value that does not match the type.",
                "Relay userFacingMessage. Supply name + value (or delete=true), and use type='text' when unsure."),
            new ErrorTypeSpec(
                "SILENT_FAILURE",
                "The write reported success but the property was not present on read-back.",
                "Report to user; the property may be locked or linked."),
            new ErrorTypeSpec(
                "ERROR",
                "COM exception, a linked property that cannot be deleted, or an unexpected API result.",
                "Read userFacingMessage. For a linked property, unlink it in File > Properties first."),
        },
        UsageNotes = new[]
        {
            "Common properties: 'PartNo' / 'Number' (part number), 'Revision', 'Description', 'DrawnBy'/'Author', 'Vendor', 'Cost', 'Material', 'Status'.",
            "To rename a property, delete the old one (delete=true) and add the new name.",
        },
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                name = new
                {
                    type = "string",
                    description = "Required. The custom-property field name (e.g. 'PartNo', 'Revision', 'Description', 'Author'). Case is preserved.",
                },
                value = new
                {
                    type = "string",
                    description = "The value to store (e.g. 'ACME-001', 'B', '6061-T6'). \"\" blanks the property, so it is a real value and never an unused field. May be a string, number, or boolean; it is coerced to the property type.",
                },
                type = new
                {
                    type = "string",
                    description = "Optional. Property type: 'text' (the SolidWorks default), 'number' (whole), 'double' (decimal), 'yesno' (checkbox → Yes/No), or 'date'. 'text' is correct for part number, revision, and description.",
                },
                configuration = new
                {
                    type = "string",
                    description = "Optional. Omit (or empty) for a file-wide (Custom tab) property shared by all configurations. Pass a configuration name for a configuration-specific property. Use list_configurations() to discover valid names.",
                },
                delete = new
                {
                    type = "boolean",
                    description = "Optional. True to delete the property named by 'name' from the resolved scope. 'value' and 'type' are ignored. Deleting a missing property is a successful no-op.",
                },
            },
            required = new[] { "name" },
            anyOf_note = "'value' is required unless delete=true.",
        },
    };
}
