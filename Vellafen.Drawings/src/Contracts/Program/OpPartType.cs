using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts.Program;

// The named part types.
public static class PartTypes
{
    public const string Prismatic = "prismatic";
    public const string Turned = "turned";
    public const string Plate = "plate";
    public const string SheetMetal = "sheet_metal";
    public const string Casting = "casting";
    public const string Molded = "molded";
    public const string Weldment = "weldment";
    public const string Tube = "tube";
    public const string Purchased = "purchased";
    public const string Machined = "machined";

    public const string Assembly = "assembly";
    public const string AssemblyWeldment = "assembly/weldment";
    public const string AssemblyExploded = "assembly/exploded";

    public const string Unknown = "unknown";

    // Every accepted name, the thirteen named types and unknown.
    public static readonly IReadOnlyList<string> All =
    [
        Prismatic, Turned, Plate, SheetMetal, Casting, Molded, Weldment, Tube, Purchased, Machined,
        Assembly, AssemblyWeldment, AssemblyExploded,
        Unknown
    ];

    // The two names a drawing's own reading can prove.
    public static readonly IReadOnlyList<string> Provable = [SheetMetal, Weldment];

    // Whether a name is an assembly: the assembly type itself and its weldment and exploded
    // variants, matched ordinally and case-insensitively.
    public static bool IsAssembly(string type) =>
        string.Equals(type, Assembly, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(type, AssemblyWeldment, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(type, AssemblyExploded, StringComparison.OrdinalIgnoreCase);

    // Whether a name is one of the accepted names, matched ordinally.
    public static bool Known(string type) => type is not null && All.Contains(type, StringComparer.Ordinal);
}

// What a part type decision rests on: the model itself, a drawing read, or a guess.
public static class PartTypeBases
{
    public const string Model = "model";
    public const string Drawing = "drawing";
    public const string Guessed = "guessed";

    // Whether a basis proves the type.
    // A guess proves nothing.
    public static bool Proves(string basis) => basis is Model or Drawing;
}

// The named part type a drawing published before it was built.
public sealed class PartTypeDecision
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = PartTypes.Unknown;

    [JsonPropertyName("confidence")]
    public double Confidence { get; set; }

    [JsonPropertyName("runnerUp")]
    public string RunnerUp { get; set; }

    [JsonPropertyName("evidence")]
    public List<string> Evidence { get; set; } = [];

    [JsonPropertyName("unread")]
    public List<string> Unread { get; set; } = [];

    [JsonPropertyName("mirrorOf")]
    public string MirrorOf { get; set; }

    // What this decision rests on.
    [JsonPropertyName("basis")]
    public string Basis { get; set; }

    // Whether the pick rests on a basis that proves it.
    [JsonIgnore]
    public bool IsProven => PartTypeBases.Proves(Basis);

    // Whether the pick is a guess nothing backs.
    [JsonIgnore]
    public bool IsGuessed => Basis == PartTypeBases.Guessed;

    // The level above the pillar named from its own call: the archetype taken as the type, as a guess.
    // The evidence is copied so neither pick reaches the other's list.
    public static PartTypeDecision FromArchetype(ArchetypeDecision archetype)
    {
        ArgumentNullException.ThrowIfNull(archetype);

        // Unread and MirrorOf stay empty, since the archetype carries neither.
        return new PartTypeDecision
        {
            Type = archetype.Archetype,
            Confidence = archetype.Confidence,
            Evidence = [..archetype.Evidence],
            RunnerUp = archetype.RunnerUp,
            Basis = PartTypeBases.Guessed
        };
    }

    // A copy with its own lists, so the two never hold one list.
    public PartTypeDecision Copy()
    {
        return new PartTypeDecision
        {
            Type = Type,
            Confidence = Confidence,
            Evidence = [..Evidence],
            RunnerUp = RunnerUp,
            Unread = [..Unread],
            MirrorOf = MirrorOf,
            Basis = Basis
        };
    }

    // One line a report can print without assuming which branch ran.
    public string Describe() =>
        $"{Type} ({Confidence:0.00}{(Basis is { } basis ? ", " + basis : "")})" +
        $"{(RunnerUp is null ? "" : ", runner-up " + RunnerUp)}: {string.Join("; ", Evidence)}" +
        $"{(Unread.Count > 0 ? "; unread: " + string.Join("; ", Unread) : "")}";
}
