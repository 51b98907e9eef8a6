using Vellafen.FeatureEngine.Context;
namespace Vellafen.Drawings.Execution;

/// <summary>
///     An extent claimed along a sheet axis, with the model line it follows where one is known.
/// </summary>
public readonly record struct ExtentClaim(ExtentClaimAxis Axis, Vec3? ModelLine = null);
