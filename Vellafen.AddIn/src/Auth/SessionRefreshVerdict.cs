/*
 * Three outcomes a session refresh can report, as named below.
 */
namespace Vellafen.AddIn.Core.Auth;

internal enum SessionRefreshVerdict
{
    Unavailable,
    Refreshed,
    CredentialsRejected,
}
