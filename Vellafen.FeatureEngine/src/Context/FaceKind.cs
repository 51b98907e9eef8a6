namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// The surface kind of a face a face token names.
/// </summary>
public enum FaceKind
{
    /// <summary>
    /// A flat face.
    /// </summary>
    Planar,

    /// <summary>
    /// A cylindrical face.
    /// </summary>
    Cylindrical,

    /// <summary>
    /// A conical face.
    /// </summary>
    Conical,

    /// <summary>
    /// Any face that could not otherwise be classed.
    /// </summary>
    Other,
}

/// <summary>
/// The face-selector grammar, single-sourced for the token list and the schema
/// description.
/// </summary>
public static class FaceSelectorVocabulary
{
    /// <summary>
    /// Spelling single-sourced here: the schema text and the token parser must agree, so a token
    /// added to the parser belongs in this list too.
    /// </summary>
    public const string Directional = "front/back/top/bottom/left/right, +z/-z, +y/-y, +x/-x";

    public const string ByArea = "largest/smallest";

    /// <summary>
    /// Aliases separated by "/" name the same pick. The curved tokens map to CurvedFaceKind and
    /// FaceKind.
    /// </summary>
    public const string TokenList = Directional + ", " + ByArea + ", outer/od/outside, bore/id/inner/hole, cylindrical/cylinder, conical/cone/taper";

    /// <summary>
    /// The face-selector schema description.
    /// </summary>
    public const string SchemaDescription =
        "Autonomous face pick, resolved fresh on every call (Part, no human selection needed). " +
        "Tokens: " + TokenList + ".";
}
