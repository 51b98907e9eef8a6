namespace Vellafen.FeatureEngine.Operations.Equation;

/// <summary>
/// SolidWorks equation names use an <c>@owner</c> suffix — a global variable ends <c>@Global</c>, a
/// dimension-driven one ends with its dimension (<c>D1@Plate1.SLDPRT</c>).
///
/// <para>Pure — no COM — so it can be applied to names already read from the document.</para>
/// </summary>
public static class EquationName
{
    /// <summary>
    /// The scope an equation name belongs to, or the empty string when it has none. The split is at the
    /// LAST '@', so a global variable is <c>Width@Global</c> and a driven dimension is
    /// <c>D1@Sketch3a</c> (or <c>D1@Plate1.SLDPRT</c> across a multi-body document).
    /// </summary>
    public static string Owner(string equationName)
    {
        // Blank or null input has no owner.
        if (string.IsNullOrWhiteSpace(equationName)) return "";
        var name = equationName.Trim();
        // The split is at the last '@', so for 'D1@Sketch1@Part' the owner is 'Part'.
        var at = name.LastIndexOf('@');
        // A trailing '@' yields an empty owner. 'Width@' returns "", while 'Width@Global' returns
        // 'Global'.
        return at >= 0 && at < name.Length - 1 ? name[(at + 1)..] : "";
    }

    /// <summary>
    /// True when an equation's scope is the given owner — for example <c>"Global"</c>, or a part or
    /// configuration name. Case-insensitive.
    /// </summary>
    public static bool IsOwnedBy(string equationName, string ownerName) =>
        !string.IsNullOrWhiteSpace(ownerName) &&
        string.Equals(Owner(equationName), ownerName.Trim(), System.StringComparison.OrdinalIgnoreCase);
}
