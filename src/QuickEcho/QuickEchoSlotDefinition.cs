/*
 * Holds a fixed table of nine slot definitions. Each one pairs an id with a display label, an
 * execution route, an output sink, input flags and an optional notes board. SlotFor looks an id up
 * in that table and builds a default definition for any id the table lacks. Three computed
 * properties then derive delivery behavior, auth need and prompt-profile need from the Id alone,
 * not from the record's other fields.
 */
using System.Collections.Generic;

namespace PeldeNor.QuickEcho;

public sealed record QuickEchoSlotDefinition(
    QuickEchoSlotId Id,
    string Label,
    QuickEchoExecutionRoute ExecutionRoute,
    bool Accent,
    QuickEchoSlotSink Sink,
    bool WantClipboard,
    bool WantRuntimeContext,
    bool StoreToNotes,
    string? NotesBoardRaw)
{
    /// <summary>
    /// The labels are display text only, since SlotFor matches on Id. Every entry sets
    /// WantClipboard and WantRuntimeContext, only EchoGeneral sets Accent, and exactly the entries
    /// with StoreToNotes true carry a NotesBoardRaw value.
    /// </summary>
    public static readonly IReadOnlyList<QuickEchoSlotDefinition> NineGrid =
    [
        new QuickEchoSlotDefinition(
            QuickEchoSlotId.ScheduleTodo,
            "日程待办",
            QuickEchoExecutionRoute.LocalSchedule,
            Accent: false,
            Sink: QuickEchoSlotSink.Schedule,
            WantClipboard: true,
            WantRuntimeContext: true,
            StoreToNotes: false,
            NotesBoardRaw: null),
        new QuickEchoSlotDefinition(
            QuickEchoSlotId.InspirationNote,
            "灵感",
            QuickEchoExecutionRoute.BackendCaptureInspiration,
            Accent: false,
            Sink: QuickEchoSlotSink.Notes,
            WantClipboard: true,
            WantRuntimeContext: true,
            StoreToNotes: true,
            NotesBoardRaw: "inspiration"),
        new QuickEchoSlotDefinition(
            QuickEchoSlotId.PromptWriter,
            "写提示词",
            QuickEchoExecutionRoute.DirectInsert,
            Accent: false,
            Sink: QuickEchoSlotSink.InsertScreen,
            WantClipboard: true,
            WantRuntimeContext: true,
            StoreToNotes: false,
            NotesBoardRaw: null),
        new QuickEchoSlotDefinition(
            QuickEchoSlotId.PreciseInput,
            "精准输入",
            QuickEchoExecutionRoute.DirectInsert,
            Accent: false,
            Sink: QuickEchoSlotSink.InsertScreen,
            WantClipboard: true,
            WantRuntimeContext: true,
            StoreToNotes: false,
            NotesBoardRaw: null),
        new QuickEchoSlotDefinition(
            QuickEchoSlotId.EchoGeneral,
            "回声",
            QuickEchoExecutionRoute.DirectInsert,
            Accent: true,
            Sink: QuickEchoSlotSink.InsertScreen,
            WantClipboard: true,
            WantRuntimeContext: true,
            StoreToNotes: true,
            NotesBoardRaw: "note"),
        new QuickEchoSlotDefinition(
            QuickEchoSlotId.TranslateZhEn,
            "中英互译",
            QuickEchoExecutionRoute.DirectInsert,
            Accent: false,
            Sink: QuickEchoSlotSink.InsertScreen,
            WantClipboard: true,
            WantRuntimeContext: true,
            StoreToNotes: true,
            NotesBoardRaw: "translation"),
        new QuickEchoSlotDefinition(
            QuickEchoSlotId.CustomSlot1,
            "个性化1",
            QuickEchoExecutionRoute.DirectInsert,
            Accent: false,
            Sink: QuickEchoSlotSink.InsertScreen,
            WantClipboard: true,
            WantRuntimeContext: true,
            StoreToNotes: true,
            NotesBoardRaw: "note"),
        new QuickEchoSlotDefinition(
            QuickEchoSlotId.CustomSlot2,
            "个性化2",
            QuickEchoExecutionRoute.DirectInsert,
            Accent: false,
            Sink: QuickEchoSlotSink.InsertScreen,
            WantClipboard: true,
            WantRuntimeContext: true,
            StoreToNotes: true,
            NotesBoardRaw: "note"),
        new QuickEchoSlotDefinition(
            QuickEchoSlotId.CustomSlot3,
            "个性化3",
            QuickEchoExecutionRoute.DirectInsert,
            Accent: false,
            Sink: QuickEchoSlotSink.InsertScreen,
            WantClipboard: true,
            WantRuntimeContext: true,
            StoreToNotes: true,
            NotesBoardRaw: "note"),
    ];

    /// <summary>
    /// Scans the nine entries in order and returns the first whose Id matches, so a duplicate id
    /// would hide any later entry with the same id.
    /// </summary>
    public static QuickEchoSlotDefinition SlotFor(QuickEchoSlotId id)
    {
        foreach (var slot in NineGrid)
        {
            if (slot.Id == id)
            {
                return slot;
            }
        }

        // An id missing from the table still gets a usable definition rather than null. Its enum
        // name becomes the label, output goes straight to the screen, and nothing is stored to
        // notes.
        return new QuickEchoSlotDefinition(
            id,
            id.ToString(),
            QuickEchoExecutionRoute.DirectInsert,
            Accent: false,
            Sink: QuickEchoSlotSink.InsertScreen,
            WantClipboard: true,
            WantRuntimeContext: true,
            StoreToNotes: false,
            NotesBoardRaw: null);
    }

    /// <summary>
    /// This depends on Id rather than Sink or ExecutionRoute. For example, EchoGeneral has an
    /// InsertScreen sink yet maps to PanelOnly, as do ScheduleTodo, InspirationNote and any
    /// fallback id from SlotFor.
    /// </summary>
    public QuickEchoDeliveryBehavior DeliveryBehavior =>
        Id is QuickEchoSlotId.PromptWriter or QuickEchoSlotId.PreciseInput
            or QuickEchoSlotId.TranslateZhEn
            or QuickEchoSlotId.CustomSlot1 or QuickEchoSlotId.CustomSlot2 or QuickEchoSlotId.CustomSlot3
            ? QuickEchoDeliveryBehavior.InsertAndAutoHide
            : QuickEchoDeliveryBehavior.PanelOnly;

    /// <summary>
    /// This is true for six ids. ScheduleTodo, PreciseInput, EchoGeneral and any fallback id built
    /// by SlotFor report false.
    /// </summary>
    public bool RequiresConsumerAuth =>
        Id is QuickEchoSlotId.InspirationNote or QuickEchoSlotId.PromptWriter
            or QuickEchoSlotId.TranslateZhEn
            or QuickEchoSlotId.CustomSlot1 or QuickEchoSlotId.CustomSlot2 or QuickEchoSlotId.CustomSlot3;

    /// <summary>
    /// Every table id except EchoGeneral is listed, so EchoGeneral and any fallback id from SlotFor
    /// report false.
    /// </summary>
    public bool NeedsPromptProfile =>
        Id is QuickEchoSlotId.ScheduleTodo or QuickEchoSlotId.InspirationNote
            or QuickEchoSlotId.PromptWriter or QuickEchoSlotId.PreciseInput
            or QuickEchoSlotId.TranslateZhEn or QuickEchoSlotId.CustomSlot1
            or QuickEchoSlotId.CustomSlot2 or QuickEchoSlotId.CustomSlot3;
}
