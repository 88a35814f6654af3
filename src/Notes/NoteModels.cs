using System.Text.Json.Serialization;

namespace PeldeNor.Notes;

// 语音笔记的领域模型。

/// <summary>笔记内引用的附件。</summary>
public sealed record NoteAttachmentRefInput(
    [property: JsonPropertyName("attachmentId")] string AttachmentId,
    [property: JsonPropertyName("altText")] string AltText,
    [property: JsonPropertyName("sortOrder")] int? SortOrder);

/// <summary>附件快照。</summary>
public sealed record NoteAttachmentView(
    [property: JsonPropertyName("attachmentId")] string AttachmentId,
    [property: JsonPropertyName("type")] NoteAttachmentType Type,
    [property: JsonPropertyName("mimeType")] string MimeType,
    [property: JsonPropertyName("storageKey")] string StorageKey,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("thumbnailUrl")] string ThumbnailUrl,
    [property: JsonPropertyName("width")] int? Width,
    [property: JsonPropertyName("height")] int? Height,
    [property: JsonPropertyName("fileSize")] int? FileSize,
    [property: JsonPropertyName("altText")] string AltText,
    [property: JsonPropertyName("sortOrder")] int SortOrder,
    [property: JsonPropertyName("uploadState")] string UploadState,
    [property: JsonPropertyName("createdAtMs")] long CreatedAtMs,
    [property: JsonPropertyName("updatedAtMs")] long UpdatedAtMs);
