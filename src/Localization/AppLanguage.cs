/*
 * Lists app language choices; System is 0 and the default value.
 */
namespace PeldeNor.Localization;

public enum AppLanguage
{
    System,
    ZhHans,
    En,
    Ko,
}
