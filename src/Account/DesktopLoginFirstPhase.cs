using PeldeNor.Util;

namespace PeldeNor.Account;

/// <summary>
/// Names the three login phases and the two protected desktop action kinds.
/// </summary>
public enum DesktopLoginFirstPhase
{
    SignedOut,
    Restoring,
    SignedIn,
}

public enum DesktopProtectedActionKind
{
    Recording,
    QuickEcho,
}
