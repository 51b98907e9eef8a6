/*
 * Exposes fully_define_sketch through one shared tool instance. Parse turns the input JSON into a
 * spec through the normalizer, and Execute runs a new executor for each call. The normalizer
 * refuses blank input and JSON that cannot be parsed, and reads the sketch target by name or
 * persistent id. It reads two flags under several alias keys, and each flag defaults to true when
 * no key gives a value.
 */
using System.Text.Json;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;
using Vellafen.FeatureEngine.Operations.Setup;

namespace Vellafen.FeatureEngine.Operations.SketchRelation;

/// <summary>
/// Native tool surface for <c>fully_define_sketch</c>.
/// </summary>
/// <remarks>
/// Parsing delegates to <see cref="FullyDefineSketchInputNormalizer"/>; execution is
/// <see cref="FullyDefineSketchExecutor"/>.
/// </remarks>
public sealed class FullyDefineSketchFeatureTool : NativeFeatureTool<FullyDefineSketchSpec>
{
    /// <summary>
    /// The constructor is private, so this field holds the only instance.
    /// </summary>
    public static readonly FullyDefineSketchFeatureTool Instance = new();

    private FullyDefineSketchFeatureTool()
    {
    }

    public override string Name => "fully_define_sketch";

    public override NativeToolContract Contract => FullyDefineSketchContracts.FullyDefineSketch;

    protected override (FullyDefineSketchSpec? Spec, IOperationResult? Error) Parse(string inputJson)
        => FullyDefineSketchInputNormalizer.Parse(inputJson);

    /// <summary>
    /// A new executor is made for every call. The executor has no fields, so nothing carries over
    /// between calls.
    /// </summary>
    protected override IOperationResult Execute(IModelDoc2 doc, FullyDefineSketchSpec spec)
        => new FullyDefineSketchExecutor().Execute(doc, spec);
}

/// <summary>
/// Parses the <c>fully_define_sketch</c> tool input into a validated
/// <see cref="FullyDefineSketchSpec"/>.
/// </summary>
public static class FullyDefineSketchInputNormalizer
{
    public static (FullyDefineSketchSpec? Spec, IOperationResult? ValidationResult) Parse(string inputJson)
    {
        // Blank or whitespace-only input is refused before any JSON parsing is attempted.
        if (string.IsNullOrWhiteSpace(inputJson))
        {
            return (null, OperationResult.ValidationFailed(
                "fully_define_sketch requires a JSON input object with 'sketchName'."));
        }

        if (!ToolInputDocument.TryParseElement(inputJson, "fully_define_sketch", out var root, out var failure))
        {
            return (null, failure);
        }

        // The name and persistent id are read first and then validated together. A validation
        // failure is returned without building a spec.
        var (sketchName, sketchPid) = SketchModifyInputParser.ParseSketchTarget(root);
        var nameFailure = SketchModifyInputParser.ValidateSketchTarget(sketchName, sketchPid);
        if (nameFailure is not null)
        {
            return (null, nameFailure);
        }

        // When none of the listed keys yields a value, the flag is true. For example, input that
        // gives only a sketch name produces a spec with both AddRelations and AddDimensions true.
        // Both flags set to false still pass this point and are refused later by the executor's
        // ValidateSpec.
        var addRelations = SketchModifyInputParser.ReadBool(
            root, "addRelations", "add_relations", "useRelations", "use_relations", "relations") ?? true;
        var addDimensions = SketchModifyInputParser.ReadBool(
            root, "addDimensions", "add_dimensions", "useDimensions", "use_dimensions", "dimensions") ?? true;

        var spec = new FullyDefineSketchSpec
        {
            SketchName = sketchName,
            SketchPid = sketchPid,
            AddRelations = addRelations,
            AddDimensions = addDimensions
        };
        return (spec, null);
    }
}
