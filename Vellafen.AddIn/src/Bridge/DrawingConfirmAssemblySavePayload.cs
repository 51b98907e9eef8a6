namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// Host→JS ask about an assembly saved while some of its parts have no
/// drawing. RequestId echoes back with the decision; AssemblyFileName is the
/// assembly's path; WithoutParts lists the parts lacking drawings.
/// </summary>
internal sealed record DrawingConfirmAssemblySavePayload(string RequestId, string AssemblyFileName, AssemblySaveWithoutPartsPayload WithoutParts);
