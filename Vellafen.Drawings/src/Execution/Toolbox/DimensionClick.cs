namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// The dimensions a tool places by a click on the sheet rather than by a call that takes the
/// position: their names are what a tool spec lists under what it selects.
/// </summary>
internal enum DimensionClick
{
    RadialDimension,
}
