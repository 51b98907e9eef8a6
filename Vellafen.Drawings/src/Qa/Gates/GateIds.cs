/*
 * Maps each QA gate's short id to a readable name; the ids are what findings carry, and All lists
 * only the ids that have an entry in Names.
 */
namespace Vellafen.Drawings.Qa.Gates;

/// <summary>
/// The twelve deep QA gates.
/// </summary>
public static class GateIds
{
    public const string ReadIntegrity = "G1";
    public const string DraftingCompleteness = "G2";
    /// <summary>
    /// Attachment findings, such as attachment.off_part for a dimension whose drawn ends lie clear
    /// of the part, carry this id.
    /// </summary>
    public const string AttachmentIntegrity = "G3";
    public const string ValueTruth = "G4";
    public const string StandardsConformance = "G5";
    public const string Fidelity = "G6";
    public const string OverlapFree = "G7";
    public const string Legibility = "G8";
    public const string SheetIntegrity = "G9";
    public const string Assembly = "G10";
    public const string Process = "G11";
    public const string ReviewClosure = "G12";

    /// <summary>
    /// Read from Names on each call, so an id declared above but left out of Names is missing from
    /// All.
    /// </summary>
    public static IEnumerable<string> All => Names.Keys;

    /// <summary>Each gate's name, by its id.</summary>
    public static readonly IReadOnlyDictionary<string, string> Names = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        [ReadIntegrity] = "read integrity",
        [DraftingCompleteness] = "drafting completeness",
        [AttachmentIntegrity] = "attachment integrity",
        [ValueTruth] = "value truth",
        [StandardsConformance] = "standards conformance",
        [Fidelity] = "fidelity",
        [OverlapFree] = "overlap-free geometry",
        [Legibility] = "legibility",
        [SheetIntegrity] = "sheet integrity",
        [Assembly] = "assembly",
        [Process] = "process",
        [ReviewClosure] = "review closure",
    };
}
