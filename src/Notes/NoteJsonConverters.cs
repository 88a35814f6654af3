/*
 * Supplies System.Text.Json converters for four note enums, each sharing one setup: members are
 * written as lowercase snake_case strings, and reads accept either those strings or plain integer
 * values.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PeldeNor.Notes;

// 笔记领域枚举的 JSON 转换器：枚举名 ↔ 小写蛇形键，同时接受整数值。

public sealed class NoteKindJsonConverter : JsonStringEnumConverter<NoteKind>
{
    /// <summary>
    /// Under the snake_case policy, a member named like ReadyToSend is written as "ready_to_send";
    /// with integers allowed, an input of 2 reads as whichever member has value 2.
    /// </summary>
    public NoteKindJsonConverter() : base(JsonNamingPolicy.SnakeCaseLower, allowIntegerValues: true) { }
}
public sealed class NoteBoardIdJsonConverter : JsonStringEnumConverter<NoteBoardId>
{
    public NoteBoardIdJsonConverter() : base(JsonNamingPolicy.SnakeCaseLower, allowIntegerValues: true) { }
}
public sealed class NoteWorkflowStateJsonConverter : JsonStringEnumConverter<NoteWorkflowState>
{
    public NoteWorkflowStateJsonConverter() : base(JsonNamingPolicy.SnakeCaseLower, allowIntegerValues: true) { }
}
public sealed class NoteAttachmentTypeJsonConverter : JsonStringEnumConverter<NoteAttachmentType>
{
    public NoteAttachmentTypeJsonConverter() : base(JsonNamingPolicy.SnakeCaseLower, allowIntegerValues: true) { }
}
