using System.Collections.Concurrent;

using Vellafen.AddIn.Core.Bridge;
using Vellafen.AddIn.Utils;

namespace Vellafen.AddIn.Core.Drawings
{
    /// <summary>The notice of a refused edit: the reason, and what the user is told.</summary>
    public sealed record ReplicaNotice(string Reason, LocalizedText Said);
}
