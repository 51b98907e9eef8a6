/*
 * Declares the static contract for the set_equation tool. The contract holds the text telling a
 * caller when to use the tool, what must hold beforehand, what it guarantees and the shape of its
 * result. It also lists the error types, each paired with recovery advice. The input schema is an
 * anonymous object in JSON Schema form in which only expression is required. The left-hand side
 * can come from name or from a full assignment in expression, and an omitted kind is inferred by
 * testing the name for '@'. DocType is null and RequiresSelection is false, so the
 * Part-or-Assembly requirement appears only as precondition text.
 */
using SolidWorks.Interop.swconst;
using Vellafen.FeatureEngine.Dispatch;

namespace Vellafen.FeatureEngine.Operations.Equation;

/// <summary>
/// Holds no state beyond one static readonly field, built once by static initialization. Each of
/// the three error types pairs a code with its cause and an instruction. VALIDATION_FAILED and
/// SILENT_FAILURE advise a single retry after correcting the input, while ERROR advises reporting
/// userFacingMessage to the user.
/// </summary>
public static class EquationContracts
{
    /// <summary>
    /// Contract for set_equation.
    /// </summary>
    public static readonly NativeToolContract SetEquation = new()
    {
        UseWhen = "Add or edit a SolidWorks equation or global variable so the model is parametrized by a value, a formula, or a link between dimensions. To change one dimension's value directly, with no formula and no link, prefer set_dimension.",
        DocType = null,
        RequiresSelection = false,
        PrimaryEntityField = "name",
        EntityResolutionHint = "A dimension left-hand side is the full 'DimName@SketchOrFeature' name (e.g. 'D1@Sketch1'), read from list_features, get_feature_details, or sketch introspection.",
        StaticPreconditions = [
            "Active document must be a Part (.sldprt) or Assembly (.sldasm).",
            "The equation must be an assignment containing '=', with a non-empty left and right side.",
            "Global variables must be defined before another equation references them.",
        ],
        Guarantees = [
            "The equation appears in the model's Equations folder immediately.",
            "A left-hand side that already exists is edited in place; duplicates never stack (upsert).",
            "EditRebuild3 runs automatically so dimension-driving equations propagate to geometry.",
        ],
        OutputShape = "{ success: bool, featureName: string (the left-hand-side name), equationExpression: string, equationIndex: int, equationAction: 'added'|'edited', userFacingMessage: string, warnings: string[], durationMs: int }",
        ErrorTypes = [
            new ErrorTypeSpec(
                "VALIDATION_FAILED",
                "the expression, or the kind/name pairing, is not a well-formed assignment",
                "Read userFacingMessage — it names the exact shape problem. Fix the expression/kind and retry once."),
            new ErrorTypeSpec(
                "SILENT_FAILURE",
                "no IEquationMgr add overload accepted the equation string (unknown dimension/variable name, or an unresolvable right-hand side)",
                "Verify the referenced dimension and every global variable it uses exist, then retry once."),
            new ErrorTypeSpec(
                "ERROR",
                "The Equation[i] setter did not take, or an unexpected COM exception occurred",
                "Report userFacingMessage to the user."),
        ],
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                expression = new
                {
                    type = "string",
                    description = "The equation body: a full assignment ('\"Width\" = 50', '\"D1@Sketch1\" = \"Width\" * 2'), or just the right-hand side value/formula ('50', '\"Width\" * 2') when 'name' is supplied. Reference an existing global on the right-hand side by its quoted name. Values may carry units, e.g. '50mm'. An unquoted left-hand side ('Width = 50') is auto-quoted.",
                },
                name = new
                {
                    type = "string",
                    description = "The left-hand side identifier: a global variable name ('Width') or a full dimension reference ('D1@Sketch1').",
                },
                kind = new
                {
                    type = "string",
                    description = "'global' — a global variable; the name must not contain '@'. 'dimension' — drives a model dimension; the name must contain '@', e.g. D1@Sketch1. 'raw' — passed through verbatim, must already contain '=' and its own quotes, for advanced forms the structured kinds do not cover. If omitted, inferred from the name: an '@' means dimension, otherwise global.",
                },
            },
            required = new[] { "expression" },
            description = "Supply the left-hand side either in 'name' or as part of a full '=' assignment in 'expression'.",
        },
    };
}
