/*
 * Enumerates home tabs in order; Calendar is 0 and the default.
 */
namespace PeldeNor.Home;

public enum HomeTab
{
    Calendar,
    Notes,
    Pet,
    Terminal,
    Settings,
    Account,
}
