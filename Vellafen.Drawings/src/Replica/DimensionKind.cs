namespace Vellafen.Drawings.Replica;

/// <summary>One of the kinds of drawn dimension, with the call that adds one of them.</summary>
internal sealed record DimensionKind(int Operands, Func<ReplicaContext, double[], object> Add)
{
    /// <summary>The phase the dimension is added in.</summary>
    public string Phase { get; init; } = "dimensions";

    /// <summary>A drawn dimension, as opposed to a reference.</summary>
    public bool Printed { get; init; }

    /// <summary>Whether its measurement is worth copying.</summary>
    public bool Measured { get; init; } = true;

    /// <summary>Whether it only stands in for the slot it occupies — true of every kind that is not printed.</summary>
    public bool StandsIn => !Printed;
}
