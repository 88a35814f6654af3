/*
 * Converts each sign-in phase to its lowercase text value, falling back to "signed_out" for any
 * value outside the three named phases.
 */
namespace PeldeNor.Account;

public static class DesktopLoginFirstPhaseExtensions
{
    public static string RawValue(this DesktopLoginFirstPhase phase) =>
        phase switch
        {
            DesktopLoginFirstPhase.SignedOut => "signed_out",
            DesktopLoginFirstPhase.Restoring => "restoring",
            DesktopLoginFirstPhase.SignedIn => "signed_in",
            _ => "signed_out",
        };
}
