namespace Vellafen.AddIn.Core.Drawings;

using Vellafen.AddIn.Core.Bridge;
using Vellafen.Drawings.Replica;
using Vellafen.Drawings.Execution;

/// <summary>
///     Исход поиска сохранённого чертежа (Replica):
///     найден, управляется уведомлением, не подтверждён с причиной или удерживается открытым.
/// </summary>
public abstract record ReplicaMatch
{
    /// <summary>
    /// The private constructor means only the nested records can derive from ReplicaMatch, so a
    /// switch over Found, Governed, Unconfirmed and Held covers every outcome. A new case must be
    /// added here, and every such switch updated with it.
    /// </summary>
    private ReplicaMatch()
    {
    }

    /// <summary>
    ///     Найден сохранённый Replica.
    /// </summary>
    public sealed record Found(StoredReplica Replica) : ReplicaMatch;

    /// <summary>
    ///     Чертёж управляется; причина передаётся уведомлением.
    /// </summary>
    public sealed record Governed(ReplicaNotice Notice) : ReplicaMatch;

    /// <summary>
    ///     Сохранённый Replica не подтверждён для модели.
    /// </summary>
    public sealed record Unconfirmed(StoredReplica Stored, string Model, string Because) : ReplicaMatch
    {
        /// <summary>
        ///     Текст причины отказа.
        /// </summary>
        public string Reason => $"'{Stored.Reference.File}' was not replicated onto '{Model}' because {Because}";
    }

    /// <summary> Чертёж удерживается открытым. </summary>
    public sealed record Held(DrawingHeldOpen Drawing) : ReplicaMatch;
}

/// <summary>
///     Итог отбора: уведомления, выбранный Replica и необязательная причина остановки.
/// </summary>
public sealed record ReplicaSelection(
    IReadOnlyList<ReplicaNotice> Notices,
    StoredReplica? Replica, 
    LocalizedText? Stop = null);
