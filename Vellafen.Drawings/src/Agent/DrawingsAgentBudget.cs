namespace Vellafen.Drawings.Agent;

using Vellafen.Drawings.Contracts.Program;

/// <summary>
///     What one drawing-domain chat turn has spent, and what it may still spend.
///     The turn is bounded three ways at once: <see cref="RoundsSent"/>
///     caps the model rounds outright, <see cref="GroupsRun"/> caps the batches of statements
///     the client may run, and <see cref="UndosRun"/> caps the batches it may take back.
///     A record, not a class: the three numbers and the round's single write are one value.
///     <para>
///         The group and undo limits are a single line, <see cref="GroupLimit"/>, which rises
///         from <see cref="EditGroups"/> to <see cref="GenerateGroups"/> once the turn has run an
///         op that creates a drawing.
///     </para>
/// </summary>
public sealed record DrawingsAgentBudget(
    int RoundsSent,
    int GroupsRun,
    int UndosRun,
    bool Generates,
    bool WroteThisRound)
{
    /// <summary>A turn that has run nothing, asked of nobody, and written nothing.</summary>
    public static DrawingsAgentBudget Fresh { get; } = new(0, 0, 0, false, false);

    /// <summary>Model rounds one chat turn may send.</summary>
    public const int MaxModelRounds = 6;

    /// <summary>Batches a turn may run before any of them has created a drawing.</summary>
    public const int EditGroups = 2;

    /// <summary>Batches a turn may run once one of them has created a drawing.</summary>
    public const int GenerateGroups = 3;

    /// <summary>Output tokens a single model round may generate.</summary>
    public const int RoundOutputTokens = 16384;

    /// <summary>The ceiling on this turn's batches: <see cref="GenerateGroups"/> once one has generated.</summary>
    public int GroupLimit => Generates ? GenerateGroups : EditGroups;

    /// <summary>Whether this turn may run one more batch of statements.</summary>
    public bool AdmitsGroup => GroupsRun < GroupLimit;

    /// <summary>Whether this turn may take one more batch back.</summary>
    public bool AdmitsUndo => UndosRun < GroupLimit;

    /// <summary>Whether this round may still write: once per round.</summary>
    public bool AdmitsWrite => !WroteThisRound;

    /// <summary>Whether the round about to be sent is the turn's last.</summary>
    public bool NextRoundIsFinal => RoundsSent + 1 >= MaxModelRounds;

    /// <summary>One round spent, and with it the round's write opportunity back.</summary>
    public DrawingsAgentBudget AfterRound() =>
        this with { RoundsSent = RoundsSent + 1, WroteThisRound = false };

    /// <summary>The round's one write spent, so the next round going out knows there was one.</summary>
    public DrawingsAgentBudget AfterWrite() => this with { WroteThisRound = true };

    /// <summary>One batch run, and if it created a drawing, three groups where there were two.</summary>
    public DrawingsAgentBudget AfterGroup(IEnumerable<OpStatement> statements) =>
        this with
        {
            GroupsRun = GroupsRun + 1,
            Generates = Generates || statements.Any(statement => statement.Op == "drawing.create")
        };

    /// <summary>One batch taken back.</summary>
    public DrawingsAgentBudget AfterUndo() => this with { UndosRun = UndosRun + 1 };
}
