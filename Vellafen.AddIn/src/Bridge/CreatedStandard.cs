namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// A newly created automation standard: its id and its name.
/// </summary>
internal sealed record CreatedStandard(string StandardId, string Name);
