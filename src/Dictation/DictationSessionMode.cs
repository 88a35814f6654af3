/*
 * Declares plain enums for the dictation session mode and the warmup state, with no explicit
 * numeric values.
 */
namespace PeldeNor.Dictation;

public enum DictationSessionMode
{
    Normal,

    Warm,

    Cold,
}

public enum DictationWarmupState
{
    Cold,
    Warming,
    Warm,
    Idle,
}
