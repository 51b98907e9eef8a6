namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// Parts of a saved assembly that have no drawing: Count of them, their
/// Location, how many More are not listed, and the listed Files.
/// </summary>
internal sealed record AssemblySaveWithoutPartsPayload(int Count, string Location, int More, string Files);
