namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// How a declared assembly mate's values actually reach SolidWorks.
/// </summary>
/// <remarks>
/// A selection-derived mate supplies <c>EntitiesToMate</c>; a typed route
/// (<c>swMatePARALLEL</c> / <c>swMatePERPENDICULAR</c> / <c>swMateANGLE</c> /
/// <c>swMateDISTANCE</c>) supplies no entities and carries typed data instead.
/// </remarks>
public enum MateApplication
{
    /// <summary>
    /// The mate was created from an entity pair, so its values are established
    /// with <c>EntitiesToMate</c>.
    /// </summary>
    EntityPair,

    /// <summary>
    /// The mate was created by a typed assembly route, carrying no entities, so
    /// its values are established with typed mate data.
    /// </summary>
    TypedData
}
