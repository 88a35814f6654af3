/*
 * Declares three plain enums with no explicit numbers: account panel states, account store phases,
 * and quota preflight verdicts.
 */
using System.Windows.Threading;

using PeldeNor.Util;

namespace PeldeNor.Account;

public enum AccountPanelState
{
    Restoring,
    Hydrating,
    SignedIn,
    SignedOut,
}

public enum AccountStorePhase
{
    SignedOut,
    Restoring,
    SignedIn,
}

public enum AccountQuotaPreflightVerdict
{
    Allowed,
    BlockedQuota,
    BlockedUnknown,
}
