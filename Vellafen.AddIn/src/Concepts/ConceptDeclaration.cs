using System.Text.Json.Serialization;

namespace Vellafen.AddIn.Core.Concepts;

/// <summary>
/// What the model declared about how a thing should be made up, around the prose it already writes.
///
/// One declaration because it travels as one object: it is the single source of truth the build gate reads.
/// </summary>
public sealed class ConceptDeclaration
{
    /// <summary>Whether the model declared anything at all.</summary>
    public bool Stated { get; init; }

    /// <summary>Whether the model declared the design parametric.</summary>
    public bool Parametric { get; init; }

    /// <summary>The catalogue's structure vocabulary word, a single body when nothing else was declared.</summary>
    public string Structure { get; init; } = "single_body";

    /// <summary>The catalogue's form vocabulary word, prismatic when nothing else was declared.</summary>
    public string Form { get; init; } = "prismatic";

    /// <summary>
    /// How many parts the model says come apart. Zero or one both mean one solid, however the structure word is
    /// spelled, because the build gate reads this number rather than trusting a second, hand-kept agreement.
    /// </summary>
    public int PartCount { get; init; } = 1;

    /// <summary>The materials named, one row per part, in the model's order.</summary>
    public IReadOnlyList<ConceptPartMaterial> Materials { get; init; } = [];

    /// <summary>The model's width, depth and height in mm, in that order, or empty when it could not be read.</summary>
    public IReadOnlyList<double> EnvelopeMm { get; init; } = [];

    /// <summary>The mass the card declares in kilograms, when there is one.</summary>
    public double? MassKg { get; init; }

    /// <summary>The ways the parts join, in the model's words.</summary>
    public IReadOnlyList<string> MatingInterfaces { get; init; } = [];

    /// <summary>Whether the declaration names a multi-part structure with more than one part.</summary>
    public bool IsMultiPart => Shared.ConceptStructures.IsMultiPart(Structure) && PartCount > 1;

    /// <summary>Which build a pick leads to. Derived rather than stored, so the two cannot disagree.</summary>
    public MultiPartRoute Route => !IsMultiPart ? MultiPartRoute.Unstated
        : string.Equals(Structure, "assembly", StringComparison.Ordinal) ? MultiPartRoute.Assembly
        : MultiPartRoute.OnePartFile;

    /// <summary>Whether this is sculpted form rather than something composed of planes and circles.</summary>
    public bool IsSculpted => Shared.ConceptForms.IsSculpted(Form);

    /// <summary>The empty declaration, so an absent one has one spelling.</summary>
    public static readonly ConceptDeclaration Unstated = new();
}
