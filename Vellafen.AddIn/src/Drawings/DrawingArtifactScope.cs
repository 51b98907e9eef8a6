using Vellafen.AddIn.Core.Auth;
using Vellafen.AddIn.Core.Bridge;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>Whose standard an artifact upload belongs to.</summary>
internal sealed record DrawingArtifactScope(string StandardId, string Account, AccountLease Lease);
