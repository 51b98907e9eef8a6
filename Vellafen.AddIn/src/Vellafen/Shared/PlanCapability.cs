/*
 * Enumerates the features a plan can grant; values are implicit from zero in declaration order, so
 * inserting a member renumbers every member after it.
 */
namespace Vellafen.Shared;

public enum PlanCapability
{
    Agent,
    Drawings,
    DfmReview,
    CostEstimate,
    MutationAuditLog,
    ModelQaAudit,
    OrgStandards,
    ModelPinning,
    ByoModelEndpoint,
    CustomerLocalModel,
    ApprovalGates,
    PooledCredits,
    EncryptedContent,
    ContentEncryptionChoice,
    SubscriptionManaged,
    MultiDocumentPropagation,
    LocalBatchRunner,
    MachineToolingFit,
}
