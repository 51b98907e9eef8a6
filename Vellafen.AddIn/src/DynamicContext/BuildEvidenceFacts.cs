using System.Collections.Generic;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// <para>
/// The build leg's projection of the journey record. The engine classifier
/// consumes it as data: a single derived value per fact, never the raw
/// checker/journey list.
/// </para>
/// <para>
/// <see cref="HasCommittedBuildMutation"/> marks that a build move was
/// committed during the run. <see cref="SolidifyingSuccessCount"/> and
/// <see cref="HoleCredits"/> are carried for the fixed-list arithmetic and
/// for observability.
/// </para>
/// </summary>
public sealed record BuildEvidenceFacts(
    bool AnyNativeToolInvoked,
    bool MacroMutatedThisRun,
    bool ModelChanged,
    int SolidifyingSuccessCount,
    int HoleCredits,
    bool HasCommittedBuildMutation,
    bool HasVerifiableMutationSuccess,
    bool PriorWorkExists,
    bool ExistingSolidBodyObserved,
    bool EmptyDocumentObserved,
    int VerifiableMutationSuccessCount = 0,
    IReadOnlyList<string>? DroppedPastTheRoundCap = null);
