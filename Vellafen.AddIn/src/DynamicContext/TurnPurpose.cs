namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>What a turn is run for.</summary>
public enum TurnPurpose
{
    TheUsersRequest,
    TheApprovalPlanPass,
}
