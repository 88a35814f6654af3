namespace PeldeNor.QuickEcho;

/// <summary>
/// Serialises slot ids to the stable snake_case strings used on the wire.
/// Kept as its own file so the mapping stays auditable in one place.
/// </summary>
public static class QuickEchoSlotIdWire
{
    /// <summary>
    /// Wire strings must stay stable across releases; any value not listed here, including new enum
    /// members, serialises as "unknown".
    /// </summary>
    public static string ToWire(QuickEchoSlotId id) => id switch
    {
        QuickEchoSlotId.ScheduleTodo => "schedule_todo",
        QuickEchoSlotId.InspirationNote => "inspiration_note",
        QuickEchoSlotId.PromptWriter => "prompt_writer",
        QuickEchoSlotId.PreciseInput => "precise_input",
        QuickEchoSlotId.EchoGeneral => "echo_general",
        QuickEchoSlotId.TranslateZhEn => "translate_zh_en",
        QuickEchoSlotId.CustomSlot1 => "custom_slot_1",
        QuickEchoSlotId.CustomSlot2 => "custom_slot_2",
        QuickEchoSlotId.CustomSlot3 => "custom_slot_3",
        _ => "unknown",
    };
}
