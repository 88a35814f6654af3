/*
 * Immutable note record: every value, including Starred and the owning board, is fixed at
 * construction, so a changed note needs a new instance.
 */
namespace PeldeNor.Notes;

public sealed class NoteModel
{
    public NoteModel(string id, string title, string content, DateTimeOffset createdAt, NotesBoard board, bool starred = false)
    {
        Id = id;
        Title = title;
        Content = content;
        CreatedAt = createdAt;
        Board = board;
        Starred = starred;
    }

    public string Id { get; }
    public string Title { get; }
    public string Content { get; }
    public DateTimeOffset CreatedAt { get; }
    public NotesBoard Board { get; }
    public bool Starred { get; }
}
