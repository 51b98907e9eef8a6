/*
 * Declares, as one static read-only value, the contract for a tool that changes colour and
 * transparency on a whole part, on named solid bodies or on an assembly component. The contract
 * pairs prose for the caller with a JSON Schema input description built from nested anonymous
 * objects. The prose covers when to use the tool, its preconditions, its guarantees, its error
 * codes with recovery advice, and worked usage examples. No method runs here; the value is built
 * once, when the class is first used.
 */
using System;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Serialization;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.AppearanceSet;

/// <summary>
/// Holds just the one contract field, so nothing else about the appearance tool is stored here. The
/// field's reference is fixed once the type initializer has run.
/// </summary>
public static class AppearanceSetContracts
{
    /// <summary>
    /// The schema lists six optional properties and sets required to an empty array, so it enforces
    /// none of the rules itself. The need for r+g+b or transparency, the 0–255 and 0–100 ranges,
    /// and the Assembly-only use of componentPath live only in the StaticPreconditions, ErrorTypes
    /// and description text. DocType is left null; the Part-or-Assembly restriction is stated in
    /// the PRECONDITION_FAILED entry. Colour channels use the 0–255 scale, not 0–1, so half green
    /// is g=128, and RoutingHints is empty.
    /// </summary>
    public static readonly NativeToolContract SetAppearance = new()
    {
        UseWhen =
            "Set RGB colour, transparency, or both — on the whole part, on named solid bodies, or on a component. " +
            "Covers every way a user asks to paint, colour, tint or make something transparent or opaque. No selection is required. " +
            "NEVER use emit_solidworks_macro for colour or transparency.",
        DocType = null,
        RequiresSelection = false,
        PrimaryEntityField = "r",
        EntityResolutionHint =
            "• Assembly context: provide componentPath from get_selection items[0].componentName.\n" +
            "• Transparency: 0 = fully opaque, 100 = fully transparent (percentage).\n" +
            "• Only supply the fields you want to change; the rest are preserved.",
        StaticPreconditions =
        [
            "Supply at least one of: r+g+b (colour) or transparency.",
            "r, g, b are in 0–255 range (integers or floats). Do NOT send 0–1 normalised values.",
            "transparency is a percentage 0–100: 0 = opaque, 100 = fully transparent.",
            "Assembly context: pass componentPath='<component instance name>' from get_selection.",
        ],
        Guarantees =
        [
            "Sets the part-level (or component-level) MaterialPropertyValues in the active configuration.",
            "Only the specified channels are changed; ambient, diffuse, specular, shininess, and emission are preserved.",
            "Refreshes the SolidWorks viewport — colour/transparency change is immediately visible.",
        ],
        OutputShape = "{ success: bool, userFacingMessage: string, warnings: string[], durationMs: int }",
        ErrorTypes =
        [
            new("PRECONDITION_FAILED", "Active document is not a Part or Assembly, or Assembly context without componentPath.", "Open a Part (.sldprt) or pass componentPath for Assembly context, then retry."),
            new("VALIDATION_FAILED", "No colour or transparency channel was supplied, or values are out of range.", "Relay userFacingMessage. Supply at least r+g+b or transparency."),
            new("ERROR", "COM exception reading or writing MaterialPropertyValues.", "Report to user."),
        ],
        UsageNotes =
        [
            "RGB in 0–255: 'red' → r=255, g=0, b=0. 'blue' → r=0, g=0, b=255.",
            "Transparency 0–100: 50 % transparent → transparency=50. Fully opaque → 0.",
            "You can set colour and transparency in one call: set_appearance(r=255, g=0, b=0, transparency=30).",
            "Assembly context: read componentPath from get_selection items[0].componentName before calling.",
            "One call takes many bodyNames, so group the bodies sharing a shade rather than calling once each.",
        ],
        RoutingHints = [],
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                r = new { type = "number", description = "Red channel 0–255 (e.g. 255 for full red). Omit to keep current red." },
                g = new { type = "number", description = "Green channel 0–255 (e.g. 128 for half green). Omit to keep current green." },
                b = new { type = "number", description = "Blue channel 0–255 (e.g. 0 for no blue). Omit to keep current blue." },
                transparency = new { type = "number", description = "Transparency percentage 0–100 (0 = opaque, 100 = fully transparent, 50 = 50 % transparent). Omit to keep current transparency." },
                bodyNames = new
                {
                    type = "array",
                    items = new { type = "string" },
                    description = "Multi-body part: solid body names from list_bodies. Paints only those bodies; every other body and the document appearance stay as they are. Omit to colour the whole document.",
                },
                componentPath = new { type = "string", description = "Assembly context only: component instance name (e.g. 'Shaft-1') from get_selection items[0].componentName. Omit for Part documents." },
            },
            required = Array.Empty<string>(),
        },
    };
}
