namespace Vellafen.Drawings.Execution;

public static class EnvelopeDimensionWriter
{
}
