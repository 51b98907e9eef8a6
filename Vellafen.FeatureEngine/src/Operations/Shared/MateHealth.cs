using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// A mate's solution health, as reported by <see cref="IFeature.GetErrorCode2"/>.
///
/// A healthy mate reads code 0; <see cref="IsWarning"/> separates a warning from a blocking error.
/// </summary>
public readonly record struct MateHealthReading(int Code, bool IsWarning)
{
    /// <summary>The symbolic name for <see cref="Code"/>.</summary>
    public string Name => MateHealth.ErrorCodeName(Code);

    /// <summary>True when SolidWorks reports the mate solves cleanly.</summary>
    public bool IsHealthy => Code == 0;

    /// <summary>True when SolidWorks flags the mate as a real error, not merely a warning.</summary>
    public bool IsBlocking => Code != 0 && !IsWarning;
}

/// <summary>
/// Normalises SolidWorks mate error code readings.
/// </summary>
public static class MateHealth
{
    public const string Healthy = "Healthy";
    public const string Suppressed = "Suppressed";
    public const string OverDefined = "OverDefined";
    public const string Warning = "Warning";
    public const string Error = "Error";

    /// <summary>
    /// Reads the GetErrorCode2 code and its warning out-parameter. Null means the query
    /// itself failed — distinct from a mate that reads healthy.
    /// </summary>
    public static MateHealthReading? Read(IFeature? mate)
    {
        if (mate is null)
            return null;
        try
        {
            // The warning flag is an out-parameter of the same call, so code and flag always come
            // from one reading.
            return new MateHealthReading(mate.GetErrorCode2(out var isWarning), isWarning);
        }
        catch (Exception)
        {
            // A failed query returns null rather than a zero-code reading, so it cannot be
            // mistaken for healthy.
            return null;
        }
    }

    /// <summary>
    /// The explicit marker a mate whose health could not be read carries, shared by
    /// every consumer so the phrasing does not vary.
    /// </summary>
    public static string UnreadWarning(string mateName) =>
        $"Mate '{mateName}' health could not be read (GetErrorCode2 did not answer), so whether SolidWorks " +
        "solves the assembly with it is unconfirmed. Call validate_mates before relying on it.";

    /// <summary>
    /// Classifies a GetErrorCode2 reading.
    /// Treat a suppressed mate as Suppressed, not governance failure.
    /// </summary>
    public static string Classify(bool suppressed, int errorCode, bool isWarning)
    {
        // Suppression wins over any error code, so a suppressed mate with code 46 still reads
        // Suppressed.
        if (suppressed)
            return Suppressed;
        if (errorCode == 0)
            return Healthy;
        // Code 46 is named OverDefined whatever the warning flag says.
        if (errorCode == 46)
            return OverDefined;
        // Any other nonzero code splits on the warning flag alone.
        if (!isWarning)
            return Error;
        return Warning;
    }

    /// <summary>
    /// Symbolic name for a mate error code, so diagnostics can report
    /// OverDefined (46) rather than a bare number.
    /// Any other code is reported by number rather than invented a name for.
    /// </summary>
    public static string ErrorCodeName(int errorCode) => errorCode switch
    {
        46 => OverDefined,
        43 => "DanglingGeometry",
        48 => "Broken",
        47 => "IllDefined",
        38 => "InvalidEdge",
        39 => "InvalidFace",
        41 => "InvalidEntity",
        45 => "EntityFailed",
        40 => "FailedCreatingSurface",
        42 => "UnknownTangent",
        44 => "EntityNotLinear",
        _ => "errorCode_" + errorCode
    };
}
