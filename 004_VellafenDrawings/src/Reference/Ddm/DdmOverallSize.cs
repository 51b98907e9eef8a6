namespace Vellafen.Drawings.Reference.Ddm;

public static class DdmOverallSize
{
}
