namespace Vellafen.AddIn.Core.Concepts;

/// <summary>
/// What one pass over the part established, in the two kinds of language it needs:
/// plain, so <see cref="ConceptCriterionResult.ReaderDetail"/> can be put in front of the
/// user as it stands, and with an optional extra instruction for the model.
/// </summary>
public sealed record CriterionDetail
{
    /// <summary>
    /// The constructor is private, so every instance comes from one of the two factories below.
    /// </summary>
    private CriterionDetail(string measurement, string modelInstruction)
    {
        Measurement = measurement;
        ModelInstruction = modelInstruction;
    }

    /// <summary>What the part is, as the user reads it - and the whole of what he is shown.</summary>
    public string Measurement { get; }

    /// <summary>
    /// The extra line that tells the model what the measurement <em>means</em>. <see
    /// cref="string.Empty"/> for passes that are told nothing extra.
    /// </summary>
    public string ModelInstruction { get; }

    /// <summary>
    /// This pass has no instruction, so the model reads exactly what the user reads.
    /// </summary>
    public static CriterionDetail Measured(string measurement)
        => new CriterionDetail(measurement, string.Empty);

    public static CriterionDetail MeasuredAndTold(string measurement, string modelInstruction)
        => new CriterionDetail(measurement, modelInstruction);

    /// <summary>
    /// The sentence the user reads. It never carries the model's instruction.
    /// </summary>
    public string ForTheReader => Measurement;

    /// <summary>
    /// The instruction is joined directly, with no separator, so it must bring its own leading
    /// space or punctuation.
    /// </summary>
    public string ForTheModel => ModelInstruction.Length == 0
        ? Measurement
        : Measurement + ModelInstruction;
}
