namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// One assembly-scoped property write and what it read back as.
/// </summary>
/// <param name="Property">The custom-info entry the caller named.</param>
/// <param name="Previous">The value the entry had before — empty when it did not exist.</param>
/// <param name="Value">What the assembly reported back once the write had been issued.</param>
/// <param name="Stored">Whether the write was stored.</param>
/// <param name="AddStatus">The status code the write reported.</param>
internal sealed record PropagatedProperty(string Property, string Previous, string Value, bool Stored,
                                           int AddStatus);
