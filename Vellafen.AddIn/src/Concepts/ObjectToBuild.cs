using static Vellafen.AddIn.Core.DynamicContext.CapabilityBoundaries;

namespace Vellafen.AddIn.Core.Concepts
{
    /// <summary>
    /// What the current turn is being asked to build: a form that cannot be built, whether it is
    /// sculpted, how many separate parts, whether it goes in one part file, whether it is
    /// parametric, and any mass ceiling.
    /// </summary>
    public sealed record ObjectToBuild(
        UnbuildableForm UnbuildableForm,
        bool Sculpted,
        int SeparateParts,
        bool OnePartFile,
        bool Parametric,
        double? MassCeilingKg)
    {
        /// <summary>
        /// The baseline when nothing is stated: no unbuildable form, not sculpted, zero separate
        /// parts, not a single part file, not parametric, and no mass ceiling.
        /// </summary>
        public static ObjectToBuild Unstated { get; } =
            new(UnbuildableForm: null,
                Sculpted: false,
                SeparateParts: 0,
                OnePartFile: false,
                Parametric: false,
                MassCeilingKg: null);

        /// <summary>
        /// Invariant culture keeps the mass ceiling formatted the same on every locale, so 2.5
        /// prints as "2.5" and never "2,5"; a missing form or ceiling prints "none".
        /// </summary>
        public override string ToString() => $"unbuildableForm={UnbuildableForm?.Token ?? "none"}, " +
                                             $"sculpted={Sculpted}, " +
                                             $"separateParts={SeparateParts}, " +
                                             $"onePartFile={OnePartFile}, " +
                                             $"parametric={Parametric}, " +
                                             $"massCeilingKg={MassCeilingKg?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "none"}";
    }
}
