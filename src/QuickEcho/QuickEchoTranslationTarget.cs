/*
 * Two translation targets: Zh at 0 and En at 1.
 */
namespace PeldeNor.QuickEcho;

public enum QuickEchoTranslationTarget
{
    Zh,
    En,
}
