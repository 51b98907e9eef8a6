namespace Vellafen.Shared;

/// <summary>How a model's use is billed.</summary>
public enum BillingMode
{
    Subscription,
    PayAsYouGo,
}
