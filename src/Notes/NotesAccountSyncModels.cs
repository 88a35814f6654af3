using System.Text.Json.Serialization;

namespace PeldeNor.Notes;

/// <summary>
/// 账号同步的笔记查看模型。
/// </summary>
public sealed record AccountNoteRecordView(
    [property: JsonPropertyName("noteId")] string NoteId,
    [property: JsonPropertyName("kind")] NoteKind Kind,
    [property: JsonPropertyName("boardIds")] IReadOnlyList<NoteBoardId> BoardIds,
    [property: JsonPropertyName("primaryBoardId")] NoteBoardId? PrimaryBoardId,
    [property: JsonPropertyName("secondaryTagIds")] IReadOnlyList<NoteBoardId> SecondaryTagIds,
    [property: JsonPropertyName("workflowState")] NoteWorkflowState? WorkflowState,
    [property: JsonPropertyName("sourceTag")] string SourceTag,
    [property: JsonPropertyName("sourceBadge")] string SourceBadge,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("bodyMarkdown")] string BodyMarkdown,
    [property: JsonPropertyName("plainText")] string PlainText,
    [property: JsonPropertyName("attachments")] IReadOnlyList<NoteAttachmentView> Attachments,
    [property: JsonPropertyName("starred")] bool Starred,
    [property: JsonPropertyName("completed")] bool Completed,
    [property: JsonPropertyName("archivedAtMs")] long? ArchivedAtMs,
    [property: JsonPropertyName("questionText")] string QuestionText,
    [property: JsonPropertyName("answerText")] string AnswerText,
    [property: JsonPropertyName("dedupeKey")] string DedupeKey,
    [property: JsonPropertyName("createdAtMs")] long CreatedAtMs,
    [property: JsonPropertyName("updatedAtMs")] long UpdatedAtMs,
    [property: JsonPropertyName("deletedAtMs")] long? DeletedAtMs,
    [property: JsonPropertyName("version")] int Version);

/// <summary>upsertNote 写入载体。</summary>
public sealed record AccountNotesUpsertNotePayload(
    [property: JsonPropertyName("noteId")] string? NoteId,
    [property: JsonPropertyName("kind")] NoteKind Kind,
    [property: JsonPropertyName("boardIds")] IReadOnlyList<NoteBoardId> BoardIds,
    [property: JsonPropertyName("sourceTag")] string? SourceTag,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("bodyMarkdown")] string BodyMarkdown,
    [property: JsonPropertyName("plainText")] string PlainText,
    [property: JsonPropertyName("attachments")] IReadOnlyList<NoteAttachmentRefInput> Attachments,
    [property: JsonPropertyName("starred")] bool Starred,
    [property: JsonPropertyName("completed")] bool Completed);
