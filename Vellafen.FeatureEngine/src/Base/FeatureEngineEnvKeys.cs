namespace Vellafen.FeatureEngine.Base;

/// <summary>
/// Names of the environment variables the FeatureEngine layer reads.
/// </summary>
public static class FeatureEngineEnvKeys
{
    /// <summary>
    /// These are only names; the default for each comes from the caller of IsEnabled.
    /// </summary>
    public const string EditRefCheck = "VELLAFEN_EDIT_REFCHECK";
    public const string EditDependentRepair = "VELLAFEN_EDIT_DEPENDENT_REPAIR";
    public const string SpatialPostCheck = "VELLAFEN_SPATIAL_POSTCHECK";
    public const string BatchBaselineMemo = "VELLAFEN_BATCH_BASELINE_MEMO";
    public const string RunDocBinding = "VELLAFEN_RUN_DOC_BINDING";
    public const string RealizedContourCheck = "VELLAFEN_REALIZED_CONTOUR_CHECK";
    public const string MirrorBodies = "VELLAFEN_MIRROR_BODIES";
    public const string ExportRoots = "VELLAFEN_EXPORT_ROOTS";
    public const string ToolboxDir = "VELLAFEN_TOOLBOX_DIR";
    /// <summary>
    /// Unlike the others, this name has no VELLAFEN_ prefix.
    /// </summary>
    public const string SolidWorksToolbox = "SOLIDWORKS_TOOLBOX";

    /// <summary>
    /// Reads the flag <paramref name="name"/>, falling back to <paramref name="defaultOn"/>.
    /// </summary>
    public static bool IsEnabled(string name, bool defaultOn) =>
        Vellafen.Shared.EnvFlags.ParseBool(Environment.GetEnvironmentVariable(name), defaultOn);
}
