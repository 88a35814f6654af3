/*
 * Maps the account store phase and whether account and entitlement data have loaded to the panel
 * state shown.
 */
namespace PeldeNor.Account;

public static class AccountPanelStateProjector
{
    /// <summary>
    /// Signed in with either piece of data still missing shows Hydrating; any phase not listed maps
    /// to SignedOut.
    /// </summary>
    public static AccountPanelState From(AccountStorePhase phase, bool hasAccountInfo, bool hasEntitlementInfo) =>
        (phase, hasAccountInfo, hasEntitlementInfo) switch
        {
            (AccountStorePhase.Restoring, _, _) => AccountPanelState.Restoring,
            (AccountStorePhase.SignedIn, false, _) => AccountPanelState.Hydrating,
            (AccountStorePhase.SignedIn, _, false) => AccountPanelState.Hydrating,
            (AccountStorePhase.SignedIn, true, true) => AccountPanelState.SignedIn,
            _ => AccountPanelState.SignedOut,
        };
}
