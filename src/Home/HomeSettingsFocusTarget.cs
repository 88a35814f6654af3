/*
 * Names the settings sections that can receive focus, Account first.
 */
namespace PeldeNor.Home;

public enum HomeSettingsFocusTarget
{
    Account,
    QuickEcho,
}
