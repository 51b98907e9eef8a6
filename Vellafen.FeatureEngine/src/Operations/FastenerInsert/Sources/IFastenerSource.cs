namespace Vellafen.FeatureEngine.Operations.FastenerInsert.Sources
{
    /// <summary>
    /// One place a fastener part can come from. The selector tries sources by <see cref="Priority"/>
    /// (lowest first) and takes the first whose outcome carries a provision.
    /// </summary>
    public interface IFastenerSource
    {
        FastenerSourceKind Kind { get; }

        int Priority { get; }

        FastenerSourceOutcome TryProvide(FastenerSourceContext context);
    }
}
