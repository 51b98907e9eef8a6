using Vellafen.FeatureEngine.Base;

namespace Vellafen.FeatureEngine.Operations.DraftCreate;
/// <summary>
/// The draft type and angle of a freshly created draft, read back from SolidWorks rather than from
/// the request.
/// </summary>
public sealed record DraftReadback(DraftType? Type, string TypeName, double AngleRadians)
{
    /// <summary>
    /// The angle goes out in degrees, so a read-back of about 0.0524 rad is reported as about 3.0.
    /// </summary>
    public IReadOnlyDictionary<string, object?> ToResultDetail() => new Dictionary<string, object?>
    {
        ["type"] = TypeName,
        ["angleDeg"] = UnitConvert.RadiansToDegrees(AngleRadians),
    };
}
