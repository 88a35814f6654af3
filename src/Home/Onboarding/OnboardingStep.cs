/*
 * Orders onboarding steps, from Welcome at 0 to Auxiliary at 7.
 */
namespace PeldeNor.Home.Onboarding;

public enum OnboardingStep
{
    Welcome,
    PermissionMicrophone,
    HotkeyDemo,
    FirstRecording,
    TextInsertion,
    QuickEchoEntry,
    Completion,
    Auxiliary,
}
