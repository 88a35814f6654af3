/*
 * Maps each protected action kind to a wire value and to user-facing status text, and gates
 * protected actions and the pet window on the login phase. The status strings embed
 * `DisplayTitle`, so each kind gets its own wording. Any kind without its own case falls back to
 * the `Recording` text.
 */
using PeldeNor;
using PeldeNor.Account;

namespace PeldeNor.Account;

public static class DesktopProtectedActionKindExtensions
{
    /// <summary>
    /// An unmatched kind maps to "recording", so the result is never empty and unknown kinds cannot
    /// be told apart from `Recording`.
    /// </summary>
    public static string RawValue(this DesktopProtectedActionKind kind) => kind switch
    {
        DesktopProtectedActionKind.Recording => "recording",
        DesktopProtectedActionKind.QuickEcho => "quick_echo",
        _ => "recording",
    };

    public static string DisplayTitle(this DesktopProtectedActionKind kind) => kind switch
    {
        DesktopProtectedActionKind.Recording => "录音",
        DesktopProtectedActionKind.QuickEcho => "Quick Echo",
        _ => "录音",
    };

    /// <summary>
    /// `QuickEcho` gives a sentence with "Quick Echo" embedded; any other kind embeds the recording
    /// title.
    /// </summary>
    public static string GatedStatusText(this DesktopProtectedActionKind kind) => $"请先登录，再继续{kind.DisplayTitle()}。";

    public static string ResumeSummaryText(this DesktopProtectedActionKind kind) => $"刚才想用的是{kind.DisplayTitle()}。登录后请手动重新开始。";

    public static string ClearedStatusText(this DesktopProtectedActionKind kind) => kind switch
    {
        DesktopProtectedActionKind.Recording => "已登录。如需录音，请重新开始。",
        DesktopProtectedActionKind.QuickEcho => "已登录。如需使用 Quick Echo，请重新开始。",
        _ => "已登录。如需录音，请重新开始。",
    };
}

/// <summary>
/// `PendingAction` defaults to null and does not affect any of the three flags, which depend on
/// `Phase` alone.
/// </summary>
public readonly record struct DesktopLoginFirstGateState(
    DesktopLoginFirstPhase Phase,
    DesktopProtectedActionKind? PendingAction = null)
{
    /// <summary>
    /// True for SignedOut as well as Restoring, so any phase short of SignedIn sends the user
    /// back through onboarding.
    /// </summary>
    public bool RequiresOnboarding => Phase != DesktopLoginFirstPhase.SignedIn;

    /// <summary>
    /// This uses the same condition as `AllowsPetWindow`, so both are false while `Restoring` as
    /// well as while `SignedOut`.
    /// </summary>
    public bool AllowsProtectedActions => Phase == DesktopLoginFirstPhase.SignedIn;

    public bool AllowsPetWindow => Phase == DesktopLoginFirstPhase.SignedIn;
}
