namespace Vellafen.FeatureEngine.Operations.FastenerInsert.Sources
{
    // One source's answer: supplied something, or declined and why.
    public sealed record FastenerSourceOutcome(FastenerProvision? Provision, string Reason)
    {
        /// <summary>
        /// The note doubles as Reason, so a supplied outcome always has one.
        /// </summary>
        public static FastenerSourceOutcome Supplied(FastenerProvision provision)
            => new(provision, provision.Note);

        public static FastenerSourceOutcome Declined(string reason) => new(null, reason);
    }
}
