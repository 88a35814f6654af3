/*
 * Declares the enums of the notes model: boards, kinds, board ids, workflow states and attachment
 * types.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PeldeNor.Notes;

/// <summary>
/// Carries no converter, so System.Text.Json writes it as a number by default.
/// </summary>
public enum NotesBoard
{
    All,
    Note,
    Inspiration,
    Translation,
    Todo,
    Starred,
}

/// <summary>
/// The attribute makes System.Text.Json use the named custom converter instead of its default
/// numeric form.
/// </summary>
[JsonConverter(typeof(NoteKindJsonConverter))]
public enum NoteKind
{
    Memo,
    Todo,
}

[JsonConverter(typeof(NoteBoardIdJsonConverter))]
public enum NoteBoardId
{
    Echo,
    Note,
    Todo,
    Inspiration,
    Translation,
}

[JsonConverter(typeof(NoteWorkflowStateJsonConverter))]
public enum NoteWorkflowState
{
    Active,
    InProgress,
    Completed,
    Archived,
}

[JsonConverter(typeof(NoteAttachmentTypeJsonConverter))]
public enum NoteAttachmentType
{
    Image,
}
