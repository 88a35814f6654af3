using System;
using System.Collections.Generic;
using System.Linq;

namespace PeldeNor.Notes;

/// <summary>
/// Local-first overlay merge for the Notes store, so a pending delete/edit
/// survives a race with a concurrent sync write. The live consumer
/// (<see cref="NotesLocalStore"/>) merges it against the server-synced notes list and
/// routes edits/deletes through it instead of touching the synced base directly, so a fresh
/// snapshot mid-worker does not erase the pending mutation.
///
/// Pending local records are kept in a dictionary keyed by <see cref="OverlayKey"/>,
/// pending tombstones in a set of note ids; both fold over the synced base.
/// </summary>
public sealed class NotesPendingOverlay
{
    private readonly Dictionary<string, AccountNoteRecordView> _pendingLocal = new();
    private readonly HashSet<string> _pendingDeleted = new();
    private readonly object _lock = new();

    /// <summary>
    /// Canonical overlay key for a record:
    /// noteId wins, then clientMutationId, then a fresh uuid (keep-new, collision-free).
    /// </summary>
    public static string OverlayKey(string? noteId, string? clientMutationId)
    {
        if (!string.IsNullOrEmpty(noteId)) return "note:" + noteId;
        if (!string.IsNullOrEmpty(clientMutationId)) return "mutation:" + clientMutationId;
        // With neither id present, every call returns a different key, so such records are never
        // deduplicated.
        return "mutation:" + Guid.NewGuid().ToString("N");
    }

    /// <summary>
    /// Tombstone-first create/update overlay: an edit to a previously soft-deleted id
    /// clears the tombstone (resurrect) before the pending upsert, so the edit is not
    /// shadowed by a stale delete tombstone.
    /// </summary>
    public void UpsertPending(AccountNoteRecordView record, string overlayKey)
    {
        lock (_lock)
        {
            // The tombstone is cleared first, so an edit after a delete brings the note back
            // instead of being hidden.
            _pendingDeleted.Remove(record.NoteId);
            // Keyed in-place update: a repeated upsert of the same record replaces the entry
            // instead of producing a duplicate.
            _pendingLocal[overlayKey] = record;
        }
    }

    /// <summary>Remove a pending local record from the overlay (push succeeded).</summary>
    public void RemovePending(string overlayKey)
    {
        lock (_lock) _pendingLocal.Remove(overlayKey);
    }

    /// <summary>Clear all pending state (sign-out / store reset).</summary>
    public void Clear()
    {
        lock (_lock)
        {
            _pendingLocal.Clear();
            _pendingDeleted.Clear();
        }
    }

    public void MarkDeleted(string noteId)
    {
        lock (_lock) _pendingDeleted.Add(noteId);
    }

    /// <summary>Confirm a soft-delete push: drop the id from pending tombstones on server ack.</summary>
    public void ClearDeleted(string noteId)
    {
        lock (_lock) _pendingDeleted.Remove(noteId);
    }

    /// <summary>
    /// Fold <paramref name="remote"/> (the server-synced base) with the pending overlay
    /// into the merged record set the store reads — excluding pending-deleted ids.
    /// Overlay records win (recent local intent).
    /// </summary>
    public IReadOnlyList<AccountNoteRecordView> Merge(IReadOnlyList<AccountNoteRecordView> remote)
    {
        lock (_lock)
        {
            var merged = new Dictionary<string, AccountNoteRecordView>();
            foreach (var rec in remote)
                if (!_pendingDeleted.Contains(rec.NoteId))
                    merged[OverlayKey(rec.NoteId, null)] = rec;
            foreach (var (key, rec) in _pendingLocal) // local overlay wins (recent intent)
                if (!_pendingDeleted.Contains(rec.NoteId))
                    merged[key] = rec;
            // The output order follows dictionary order, not time; callers sort it when order
            // matters.
            return new List<AccountNoteRecordView>(merged.Values);
        }
    }

    /// <summary>
    /// Snapshot the overlay into a <see cref="NotesOverlaySnapshot"/> holding copies of the
    /// pending collections, so later overlay changes do not leak into the snapshot.
    /// </summary>
    public NotesOverlaySnapshot Export()
    {
        lock (_lock)
            return new NotesOverlaySnapshot(
                new Dictionary<string, AccountNoteRecordView>(_pendingLocal),
                new List<string>(_pendingDeleted));
    }

    /// <summary>
    /// Rebuild the overlay from a snapshot, replacing all pending state.
    /// </summary>
    public void Restore(NotesOverlaySnapshot snapshot)
    {
        lock (_lock)
        {
            _pendingLocal.Clear();
            foreach (var (key, rec) in snapshot.PendingLocal)
                _pendingLocal[key] = rec;
            _pendingDeleted.Clear();
            foreach (var id in snapshot.PendingDeleted)
                _pendingDeleted.Add(id);
        }
    }
}
