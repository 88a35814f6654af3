/*
 * Declares the QuickEcho choices: slots, sinks, execution routes, clipboard attachment kinds,
 * delivery behaviours, panel states and blocked actions.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PeldeNor.QuickEcho;

/// <summary>
/// Nine slots with implicit values 0 to 8; the three custom slots are the last three.
/// </summary>
public enum QuickEchoSlotId
{
    ScheduleTodo,
    InspirationNote,
    PromptWriter,
    PreciseInput,
    EchoGeneral,
    TranslateZhEn,
    CustomSlot1,
    CustomSlot2,
    CustomSlot3,
}

public enum QuickEchoSlotSink
{
    InsertScreen,
    Schedule,
    Notes,
}

public enum QuickEchoExecutionRoute
{
    LocalSchedule,
    BackendCaptureInspiration,
    DirectInsert,
}

public enum QuickEchoClipboardAttachmentKind
{
    None,
    Text,
    Image,
    WebClipPending,
}

public enum QuickEchoDeliveryBehavior
{
    InsertAndAutoHide,
    PanelOnly,
}

public enum QuickEchoPanelStateKind
{
    Hidden,
    Selection,
    Loading,
    Result,
}

/// <summary>
/// None is 0, so default(QuickEchoBlockedActionKind) is None.
/// </summary>
public enum QuickEchoBlockedActionKind
{
    None,
    Account,
    Retry,
    Dismiss,
}
