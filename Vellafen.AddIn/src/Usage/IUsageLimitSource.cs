namespace Vellafen.AddIn.Core.Usage
{
    /// <summary>Where the bridge reads the account's usage and limits from.</summary>
    public interface IUsageLimitSource
    {
        Task<UsageLimitInfo?> GetAsync(UsageReadBudget budget, CancellationToken cancellationToken = default);
    }
}
