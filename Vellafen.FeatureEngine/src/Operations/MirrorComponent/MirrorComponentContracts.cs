using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.MirrorComponent;

/// <summary>The mirror-components tool, for mirroring whole assembly components.</summary>
public static class MirrorComponentContracts
{
    /// <summary>Mirror components through a plane.</summary>
    public static readonly NativeToolContract MirrorComponent = new()
    {
        UseWhen =
            "Mirror whole assembly components through a plane as one SolidWorks " +
            "mirror-components feature: left/right running gear, sponsons, brackets " +
            "on both sides. opposite=false inserts mirrored instances of the same parts " +
            "(right for symmetric parts); opposite=true writes opposite-hand part files " +
            "next to the source and inserts those (right for handed parts). " +
            "create_mirror_feature mirrors features inside one part instead.",
        DocType = swDocumentTypes_e.swDocASSEMBLY,
        RequiresSelection = false,
        PrimaryEntityField = "componentPaths",
        EntityIdentityFields = ["componentPaths", "mirrorPlaneName"],
        StaticPreconditions = [],
        Guarantees =
        [
            "Every source gets an instance whose bounding-box centre is measured at " +
                "the source's reflection; a missing one fails and removes the feature.",
            "opposite=true names the file SolidWorks wrote for each source. " +
                "SolidWorks derives that name itself and may change its case, so carry " +
                "the reported name forward rather than one rebuilt from the inputs.",
        ],
        OutputShape =
            "{ success, featureName: first mirrored instance, " +
            "featureCountDelta: instances added, userFacingMessage }",
        ErrorTypes =
        [
            new ErrorTypeSpec("VALIDATION_FAILED", "componentPaths or mirrorPlaneName missing.",
                "Supply both and retry."),
            new ErrorTypeSpec("PRECONDITION_FAILED",
                "Not an assembly, or a component or the plane did not resolve.",
                "list_components / list_features, then retry."),
            new ErrorTypeSpec("SILENT_FAILURE",
                "SolidWorks added fewer mirrors than sources (message quoted), or one " +
                "sits off the reflection.",
                "Check the plane and the component files are writable; do not retry unchanged."),
        ],
        UsageNotes =
        [
            "orientation applies to instances only: each keeps the reflected position " +
                "and turns the copy differently.",
            "The mirrored instances are unmated; add_mate them where the design " +
                "needs it.",
        ],
        RoutingHints =
            ["Mirroring a FEATURE inside a part → create_mirror_feature, not this tool."],
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                componentPaths = new
                {
                    type = "array",
                    items = new { type = "string" },
                    description = "Instance names from list_components.",
                },
                mirrorPlaneName = new
                {
                    type = "string",
                    description =
                        "\"Right Plane\"/\"Top Plane\"/\"Front Plane\", a reference-plane name, "
                        + "or a planar face pid.",
                },
                opposite = new
                {
                    type = "boolean",
                    description = "true = opposite-hand part files. Default false.",
                },
                orientation = new
                {
                    type = "string",
                    @enum = new[] { "mirrored", "rotateX", "rotateY", "rotateXY" },
                    description = "Instance orientation. Default mirrored.",
                },
                suffix = new
                {
                    type = "string",
                    description = "File-name suffix for opposite-hand parts. Default \"_mirror\".",
                },
            },
            required = new[] { "componentPaths", "mirrorPlaneName" },
        },
    };
}
