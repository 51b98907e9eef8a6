namespace Vellafen.FeatureEngine.Context.Manufacturability;

/// <summary>
/// One fabrication requirement the shop port weighed, and what the part had.
/// </summary>
/// <param name="Id">A stable, machine-readable name for the requirement.</param>
/// <param name="Severity"><c>error</c>, <c>warning</c> or <c>info</c>.</param>
/// <param name="Requirement">What the requirement is, in the client's own units.</param>
/// <param name="Measured">What the part had, or why it could not be measured.</param>
public readonly record struct ShopFitFinding(
    string Id,
    string Severity,
    string Requirement,
    string Measured);
