/*
 * Maps each notes board to a fixed RGB tint and returns a new SolidColorBrush on every call.
 * Boards without their own case, including Note, share the default tint.
 */
using System.Windows.Media;

namespace PeldeNor.Notes;

/// <summary>看板六色（与 schema `--note-*` 等价）。</summary>
internal static class NotesBoardTints
{
    public static SolidColorBrush BrushFor(NotesBoard board) => new(board switch
    {
        NotesBoard.Inspiration => Color.FromRgb(0x13, 0xDD, 0xEC),
        NotesBoard.Translation => Color.FromRgb(0xA7, 0x8B, 0xFA),
        NotesBoard.Todo => Color.FromRgb(0xFF, 0x00, 0x7A),
        NotesBoard.Starred => Color.FromRgb(0xF5, 0xC5, 0x18),
        _ => Color.FromRgb(0xD9, 0xDE, 0xEB),
    });
}
