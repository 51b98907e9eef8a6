namespace Vellafen.Drawings.Reference;


/// <summary>
/// One observed convention value out of one family: Support is the number of observations the value was
/// present on, and Of is the total number of observations it is counted against.
/// </summary>
public sealed record ConventionValue(string Family, string Value, int Support, int Of);
