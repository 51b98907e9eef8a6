namespace Vellafen.Shared;

/// <summary>Determinable size of a file about to enter the conversation.</summary>
public readonly record struct DocumentSizeEstimate(long Tokens, int Pages, bool PagesCounted);

/// <summary>
/// The result of checking one file against token and page budgets.
/// </summary>
public readonly record struct DocumentAdmission(
    DocumentAdmissionVerdict Verdict,
    string FileName,
    DocumentSizeEstimate Estimate,
    long BudgetTokens,
    int BudgetPages)
{
    /// <summary>
    /// Every verdict other than Admitted counts as not admitted.
    /// </summary>
    public bool Admitted => Verdict == DocumentAdmissionVerdict.Admitted;
}
