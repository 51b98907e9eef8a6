namespace Vellafen.Drawings.Planning;

public static class SheetFitEstimator
{
}
