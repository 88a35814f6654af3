/*
 * Results of an update check; UpToDate is 0 and the default.
 */
namespace PeldeNor.Update;

public enum UpdateCheckOutcome
{
    UpToDate,
    AppliedRestarting,
    Error,
    NotManaged,
}
