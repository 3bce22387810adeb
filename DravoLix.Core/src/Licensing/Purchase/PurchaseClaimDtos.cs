/*
 * Enumerates the outcomes of a purchase claim and of polling for one.
 */
namespace DravoLix.Core.Licensing.Purchase;

public enum ClaimOutcome { Ready, NotReady, Unknown, RateLimited }

public enum ClaimPollOutcome
{
    NoClaim,
    Activated,
    KeyHeld,
    Waiting,
    Expired,
    Cancelled,
    Rejected,
}
