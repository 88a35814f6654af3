using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Linq;
using System.Text.Json;
using PeldeNor.Account;
using PeldeNor.Util;
using System.Text.RegularExpressions;
using System.Threading;

namespace PeldeNor.Notes;

/// <summary>
/// Notes local snapshot store — serialised at <c>notes-snapshot.json</c>. Record-level sync
/// persistence: a synced snapshot plus a <see cref="NotesPendingOverlay"/> of pending local
/// records / tombstones. Note bodies are markdown strings end-to-end.
///
/// Thread-safety: the public surface is locked via an internal <c>_lock</c>; <see cref="Changed"/>
/// is raised outside the lock.
/// </summary>
public sealed class NotesLocalStore
{
    private const string ParaPlaceholder = "\u0001";

    public Action<AccountNoteRecordView, int>? OnNoteUpserted { get; set; }
    public Action? OnNoteDeleted { get; set; }
    public event Action? Changed;
    private void RaiseChanged() => Changed?.Invoke();

    private readonly object _lock = new();

    /// <summary>Account-scoped snapshot path (<c>null</c> = in-memory only, no persistence).</summary>
    private string? _snapshotPath;
    /// <summary>Per-user <c>%LOCALAPPDATA%\LormeTro</c> dir; <c>null</c> when an explicit <c>snapshotPath</c> is given (test/fixed mode).</summary>
    private readonly string? _accountScopeDir;
    private readonly string? _globalLegacyPath;
    /// <summary>The signed-in account this store currently snapshots; null when signed out/unbound.</summary>
    private string? _boundAccountId;
    private bool _hasBound;
    /// <summary>Bumps on every <see cref="Bind"/>; stale async completions from the prior account drop.</summary>
    private int _bindGeneration;

    private readonly List<AccountNoteRecordView> _synced = new();
    private readonly NotesPendingOverlay _overlay = new();

    /// <summary>
    /// Server delta cursor for incremental sync.
    /// <c>null</c> before the first successful cold sync.
    /// </summary>
    private string? _syncCursor;

    /// <summary>
    /// Consecutive pulls blocked by the bulk-drop safety gate in <see cref="TryApplySyncedSnapshot"/>.
    /// </summary>
    private int _dropBlockStreak;

    /// <summary>
    /// Monotonic high-water of notes count for this binding epoch. A pull shrinking the local
    /// set below half of this is a divergence signal → reset cursor and cold-sync once.
    /// </summary>
    private int _highWaterCount;
    /// <summary>Set after the first low-water recovery this launch; prevents ping-pong reconcile.</summary>
    private bool _recoveredThisLaunch;
    /// <summary>Consumed by the next <see cref="TryApplySyncedSnapshot"/> to align high-water with a cold fetch.</summary>
    private bool _pendingHighWaterAlign;

    public NotesLocalStore(string? snapshotPath = null, string? accountScopeBaseDir = null)
    {
        if (snapshotPath is not null)
        {
            _snapshotPath = snapshotPath;
            LoadSnapshot();
            return;
        }
        // Configured = per-user %LOCALAPPDATA%\LormeTro; caller may pin a base dir
        // (tests use __tests__/LormeTro) without faking Windows LocalAppData.
        var scoped = accountScopeBaseDir ?? System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LormeTro");
        try { Directory.CreateDirectory(scoped); } catch { /* fall through — load/save guarded */ }
        _accountScopeDir = scoped;
        _globalLegacyPath = System.IO.Path.Combine(scoped, "notes-snapshot.json");
        _snapshotPath = _globalLegacyPath;  // legacy/unbound until first Bind
        LoadSnapshot();
    }

    /// <summary>
    /// Re-point the snapshot at the signed-in account and reload it, so an A→B sign-out/in
    /// never shows the prior account's notes. Pass null on sign-out.
    /// Inert for stores constructed with an explicit snapshot path.
    /// </summary>
    public void Bind(string? accountId)
    {
        var norm = string.IsNullOrEmpty(accountId) ? null : accountId;
        lock (_lock)
        {
            if (_accountScopeDir is null) return; // explicit-path (test) store: inert
            // Rebinding to the same account is a no-op only after the first Bind; the first call
            // always runs so the unbound legacy state is replaced even when the account id is
            // null.
            if (_hasBound && norm == _boundAccountId) return; // unchanged binding
            _hasBound = true;
            _boundAccountId = norm;
            // Bumping the generation before clearing state means any worker holding the old value
            // fails its Try* check and cannot write into the new account's snapshot.
            _bindGeneration++;
            // Every sync heuristic is reset together so that counts, streaks and cursors from the
            // prior account never influence the next one.
            _synced.Clear();
            _overlay.Clear();
            _syncCursor = null;
            _dropBlockStreak = 0;
            _highWaterCount = 0;
            _recoveredThisLaunch = false;
            _pendingHighWaterAlign = false;
            if (norm is not null)
            {
                var scoped = System.IO.Path.Combine(_accountScopeDir, "notes-snapshot-" + SanitizeAccountKey(norm) + ".json");
                if (!File.Exists(scoped) && _globalLegacyPath is not null && File.Exists(_globalLegacyPath))
                {
                    // One-time migration of the unscoped snapshot into the new signed-in account.
                    try { File.Copy(_globalLegacyPath, scoped); } catch { /* LoadSnapshot fail-soft */ }
                }
                // When the copy failed, the store reads the legacy file directly so the account
                // still sees its notes; the legacy file is deleted below only when the scoped file
                // was actually loaded.
                _snapshotPath = (!File.Exists(scoped) && _globalLegacyPath is not null && File.Exists(_globalLegacyPath)) ? _globalLegacyPath : scoped;
                LoadSnapshot();
                // The legacy file is removed only after a successful switch to the scoped path, so
                // a failed copy leaves it in place for the next attempt.
                if (_snapshotPath == scoped && _globalLegacyPath is not null && File.Exists(_globalLegacyPath))
                {
                    try { File.Delete(_globalLegacyPath); } // legacy cleanup after the scoped load
                    catch { /* still read next launch; harmless */ }
                }
            }
            else
            {
                _snapshotPath = null;
            }
        }
        RaiseChanged();
    }

    /// <summary>Monotonic id of the current account binding; async completions from a superseded binding drop.</summary>
    public int BindGeneration { get { lock (_lock) return _bindGeneration; } }

    private static string SanitizeAccountKey(string accountId)
    {
        using var sha = SHA256.Create();
        var digest = sha.ComputeHash(Encoding.UTF8.GetBytes(accountId));
        // Only the first 8 digest bytes are kept, giving a 16-character lowercase hex file key;
        // the raw account id never appears in the file name.
        return Convert.ToHexString(digest, 0, Math.Min(8, digest.Length)).ToLowerInvariant();
    }

    private List<AccountNoteRecordView> Merged() => _overlay.Merge(_synced).ToList();

    /// <summary>Returns the server-authoritative base (excludes pending local overlay).</summary>
    public IReadOnlyList<AccountNoteRecordView> SyncedSnapshot()
    {
        lock (_lock) return _synced.ToList();
    }

    /// <summary>
    /// Persisted delta cursor for incremental pull. Null on cold start / after a full sync reset.
    /// </summary>
    public string? SyncCursor
    {
        get { lock (_lock) return _syncCursor; }
        set { lock (_lock) { _syncCursor = value; PersistSnapshot(); } }
    }

    /// <summary>Pending local overlay records, in overlay map order.</summary>
    public IReadOnlyList<AccountNoteRecordView> PendingRecords()
    {
        lock (_lock) return _overlay.Export().PendingLocal.Values.ToList();
    }

    /// <summary>
    /// Pending deletes paired with the synced base version they delete FROM (null when the
    /// tombstone has no synced counterpart — new-note delete).
    /// </summary>
    public IReadOnlyList<(string NoteId, int? BaseVersion)> PendingDeletes()
    {
        lock (_lock)
        {
            var pairs = new List<(string, int?)>();
            foreach (var id in _overlay.Export().PendingDeleted)
            {
                // The base version comes from the synced list, not the merged view, because the
                // server holds only the synced version; a pending-only note yields null.
                var synced = _synced.FirstOrDefault(n => n.NoteId == id);
                pairs.Add((id, synced?.Version));
            }
            return pairs;
        }
    }

    public void ConfirmDelete(string noteId)
    {
        lock (_lock)
        {
            _synced.RemoveAll(n => n.NoteId == noteId);
            _overlay.ClearDeleted(noteId);
            PersistSnapshot();
        }
        RaiseChanged();
    }

    /// <summary>
    /// Confirm a delete only when the worker's account binding is still current.
    /// Logout/rebind bump <see cref="BindGeneration"/>; stale completions must not wipe
    /// the next account's snapshot if B→A reuses the same note id.
    /// </summary>
    public bool TryConfirmDelete(string noteId, int expectedGeneration)
    {
        lock (_lock)
        {
            // Returning false leaves the tombstone pending, so a stale completion neither removes
            // the note nor clears the delete.
            if (_bindGeneration != expectedGeneration) return false;
            _synced.RemoveAll(n => n.NoteId == noteId);
            _overlay.ClearDeleted(noteId);
            PersistSnapshot();
        }
        RaiseChanged();
        return true;
    }

    /// <summary>Merged view (synced base with pending local overlay applied).</summary>
    public IReadOnlyList<AccountNoteRecordView> Snapshot()
    {
        lock (_lock) return Merged();
    }

    /// <summary>Visible (non-deleted) notes for a board or everything, newest first. Optional search filter.</summary>
    public IReadOnlyList<AccountNoteRecordView> Visible(NoteBoardId? board, string? query = null)
    {
        var q = query?.Trim();
        lock (_lock)
        {
            return Merged().Where(n => n.DeletedAtMs is null)
                .Where(n => !board.HasValue || n.BoardIds.Contains(board.Value))
                .Where(n => string.IsNullOrWhiteSpace(q) ||
                            n.Title.Contains(q, StringComparison.CurrentCultureIgnoreCase) ||
                            n.PlainText.Contains(q, StringComparison.CurrentCultureIgnoreCase))
                .OrderByDescending(n => n.UpdatedAtMs)
                .ToList();
        }
    }

    /// <summary>
    /// Create or update a note into the <b>pending local overlay</b> (never straight into
    /// the synced base — delete/resurrect/edit resolves via the tombstone-first overlay rules).
    /// The first of <paramref name="boardIds"/> becomes the note's primary board.
    /// Returns the merged record for the caller's convenience.
    /// </summary>
    public AccountNoteRecordView Upsert(
        string? noteId,
        NoteKind kind,
        IReadOnlyList<NoteBoardId> boardIds,
        string title,
        string bodyMarkdown,
        bool starred = false,
        string sourceTag = "local",
        bool? completed = null)
    {
        AccountNoteRecordView merged;
        int generation;
        lock (_lock)
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // A null or empty id mints a new 32-character hex id, making the call a create.
            var id = string.IsNullOrEmpty(noteId) ? Guid.NewGuid().ToString("N") : noteId!;
            // The lookup uses the merged view, so an edit of a pending note builds on its pending
            // version and fields rather than the synced copy.
            var existing = Merged().FirstOrDefault(n => n.NoteId == id);
            var createdAt = existing?.CreatedAtMs ?? now;
            // Optimistic per-record version bump from the last known version.
            var nextVersion = (existing?.Version ?? 0) + 1;
            var plainText = DerivePlainText(bodyMarkdown, Array.Empty<NoteAttachmentRefInput>());
            var isCompleted = completed ?? (existing?.Completed ?? false);
            // An explicit `completed` on a todo is authoritative; otherwise preserve the
            // prior state, defaulting todos to Active.
            var workflowState = kind == NoteKind.Todo && completed.HasValue
                ? (isCompleted ? NoteWorkflowState.Completed : NoteWorkflowState.Active)
                : existing?.WorkflowState ?? (kind == NoteKind.Todo ? NoteWorkflowState.Active : null);
            merged = new AccountNoteRecordView(
                NoteId: id,
                Kind: kind,
                BoardIds: boardIds,
                PrimaryBoardId: boardIds.Count > 0 ? boardIds[0] : null,
                SecondaryTagIds: existing?.SecondaryTagIds,
                WorkflowState: workflowState,
                SourceTag: existing?.SourceTag ?? sourceTag,
                // Preserve the server-owned SourceBadge across local edits.
                SourceBadge: existing?.SourceBadge,
                Title: title,
                BodyMarkdown: bodyMarkdown,
                PlainText: plainText,
                Attachments: existing?.Attachments ?? Array.Empty<NoteAttachmentView>(),
                Starred: starred,
                Completed: isCompleted,
                ArchivedAtMs: existing?.ArchivedAtMs,
                // Preserve QA bodies + dedupe key across local edits so pending upserts
                // never erase server-owned fields.
                QuestionText: existing?.QuestionText ?? "",
                AnswerText: existing?.AnswerText ?? "",
                DedupeKey: existing?.DedupeKey ?? "",
                CreatedAtMs: createdAt,
                UpdatedAtMs: now,
                DeletedAtMs: null,
                Version: nextVersion);
            // The key comes from the note id, so repeated edits of one note replace a single
            // pending entry.
            _overlay.UpsertPending(merged, NotesPendingOverlay.OverlayKey(id, null));
            PersistSnapshot();
            // The generation is captured inside the lock so the callback reports the binding the
            // edit was made under, even if Bind runs before it fires.
            generation = _bindGeneration;
        }
        // Callbacks run outside the lock so handlers can call back into the store without
        // deadlocking.
        OnNoteUpserted?.Invoke(merged, generation);
        RaiseChanged();
        return merged;
    }

    public AccountNoteRecordView? ToggleCompleted(string noteId)
    {
        AccountNoteRecordView? existing;
        // Only the lookup is locked; Upsert takes the lock again, so a change in between can be
        // overwritten by this toggle.
        lock (_lock) existing = Merged().FirstOrDefault(n => n.NoteId == noteId);
        if (existing is null) return null;
        return Upsert(existing.NoteId, existing.Kind, existing.BoardIds,
            existing.Title, existing.BodyMarkdown, existing.Starred, existing.SourceTag,
            completed: !existing.Completed);
    }

    /// <summary>
    /// Replace the synced base from a sync_pull response (records already reconciled
    /// server-side). Unguarded: use <see cref="TryApplySyncedSnapshot"/> from async workers.
    /// </summary>
    public void ApplySyncedSnapshot(IReadOnlyList<AccountNoteRecordView> records)
    {
        lock (_lock)
        {
            _synced.Clear();
            _synced.AddRange(records);
            PersistSnapshot();
        }
        RaiseChanged();
    }

    /// <summary>
    /// Guarded variant for async workers (script runner + background sync). Drops when
    /// the account binding changed mid-fetch or the bulk-drop gate rejects the replacement,
    /// and sets the server cursor in the same locked section as the merge.
    /// </summary>
    public bool TryApplySyncedSnapshot(IReadOnlyList<AccountNoteRecordView> records, string? cursor, int expectedGeneration)
    {
        lock (_lock)
        {
            if (_bindGeneration != expectedGeneration) return false;
            // The gate decides from the old count, the new count and the streak, and may update
            // the streak through the ref; the streak is only reset on Bind.
            if (!BulkDropSafetyGate.ResolveBulkAccept(_synced.Count, records.Count, ref _dropBlockStreak))
            {
                Logger.Warn($"notes_bulk_replace_blocked old={_synced.Count} new={records.Count} streak={_dropBlockStreak}");
                // Next pull takes the full path under the bound generation.
                _syncCursor = null;
                PersistSnapshot();
                return false;
            }
            _synced.Clear();
            _synced.AddRange(records);
            // The cursor is stored in the same locked section as the records, so the persisted
            // cursor always matches the persisted base.
            _syncCursor = cursor;
            if (_pendingHighWaterAlign)
            {
                _highWaterCount = records.Count;
                _pendingHighWaterAlign = false;
            }
            else if (records.Count > _highWaterCount)
            {
                _highWaterCount = records.Count;
            }
            PersistSnapshot();
        }
        RaiseChanged();
        return true;
    }

    /// <summary>
    /// Call before building a pull request, under the worker-held bound generation.
    /// Detects mid-session divergence (local set shrank well under a high-water count
    /// while a cursor is held) and clears the cursor → one cold sync.
    /// At most once per launch.
    /// </summary>
    public void PrepareForSync()
    {
        lock (_lock)
        {
            if (_recoveredThisLaunch) return;
            // Worked example: high-water 40 with 19 local notes gives 38 < 40, so the cursor is
            // cleared; 20 local notes gives 40, which is not below 40, so nothing happens. Below
            // 20 high-water the check never fires.
            if (_highWaterCount >= 20 && _synced.Count * 2 < _highWaterCount && _syncCursor is not null)
            {
                Logger.Warn($"notes_low_water_recovery local={_synced.Count} high_water={_highWaterCount} · clear cursor → cold sync");
                _recoveredThisLaunch = true;
                // The cold fetch may legitimately return fewer notes, so the next accepted apply
                // sets high-water to that count instead of keeping the old peak, which would
                // otherwise keep signalling divergence.
                _pendingHighWaterAlign = true; // cold fetch rebuilds → align high-water to its count
                _syncCursor = null;
                PersistSnapshot();
            }
        }
    }

    /// <summary>Called after a successful push response — promotes the pending local
    /// record into the synced base. Clears it from overlay-pending unless a newer local edit is pending.</summary>
    public void ConfirmServerUpsert(AccountNoteRecordView serverRecord)
    {
        lock (_lock)
        {
            var i = _synced.FindIndex(n => n.NoteId == serverRecord.NoteId);
            if (i >= 0) _synced[i] = serverRecord; else _synced.Add(serverRecord);
            RemovePendingIfConfirmed(serverRecord);
            PersistSnapshot();
        }
        RaiseChanged();
    }

    /// <summary>Drops the pending entry only when it is not newer than the confirmed server record.</summary>
    private void RemovePendingIfConfirmed(AccountNoteRecordView serverRecord)
    {
        var key = NotesPendingOverlay.OverlayKey(serverRecord.NoteId, null);
        if (_overlay.Export().PendingLocal.GetValueOrDefault(key) is not { } pending || pending.Version <= serverRecord.Version)
            _overlay.RemovePending(key);
    }

    /// <summary>Generation-guarded variant of <see cref="ConfirmServerUpsert"/> for workers.</summary>
    public bool TryConfirmServerUpsert(AccountNoteRecordView serverRecord, int expectedGeneration)
    {
        lock (_lock)
        {
            if (_bindGeneration != expectedGeneration) return false;
            var i = _synced.FindIndex(n => n.NoteId == serverRecord.NoteId);
            if (i >= 0) _synced[i] = serverRecord; else _synced.Add(serverRecord);
            RemovePendingIfConfirmed(serverRecord);
            PersistSnapshot();
        }
        RaiseChanged();
        return true;
    }

    /// <summary>Soft-delete: mark deleted locally. Caller wires the actual API call.</summary>
    public bool Delete(string noteId)
    {
        lock (_lock)
        {
            // Deleting an id that is not in the merged view returns false and records no
            // tombstone.
            if (!Merged().Any(n => n.NoteId == noteId)) return false;
            _overlay.MarkDeleted(noteId);
            // The pending edit is dropped so it is never pushed after the delete; if it is
            // re-upserted later, the tombstone is cleared.
            _overlay.RemovePending(NotesPendingOverlay.OverlayKey(noteId, null));
            PersistSnapshot();
        }
        OnNoteDeleted?.Invoke();
        RaiseChanged();
        return true;
    }

    // ==== Snapshot ====

    private void LoadSnapshot()
    {
        try
        {
            if (_snapshotPath is null || !File.Exists(_snapshotPath)) return;
            var json = File.ReadAllText(_snapshotPath);
            // Try the envelope first (synced + overlay) — falls back
            // to a bare record array (legacy format).
            var envelope = TryDeserialize<NotesStoreSnapshot>(json);
            // An envelope with every field null or zero is treated as not an envelope, so a bare
            // array that parsed into an empty envelope falls through to the legacy path.
            if (envelope is not null && (envelope.Synced is not null || envelope.Overlay is not null
                                         || envelope.SyncCursor is not null || envelope.HighWaterCount > 0))
            {
                _synced.Clear();
                if (envelope.Synced is not null) _synced.AddRange(envelope.Synced);
                if (envelope.Overlay is not null) _overlay.Restore(envelope.Overlay);
                _syncCursor = envelope.SyncCursor;
                _highWaterCount = envelope.HighWaterCount;
                return;
            }
            var legacy = TryDeserialize<List<AccountNoteRecordView>>(json);
            if (legacy is not null)
                foreach (var rec in legacy)
                    _overlay.UpsertPending(rec, NotesPendingOverlay.OverlayKey(rec.NoteId, null));
        }
        catch
        {
            // Fail soft on a corrupt snapshot — start with empty.
        }
    }

    /// <summary>Deserialize, returning null on malformed JSON.</summary>
    private static T? TryDeserialize<T>(string json) where T : class
    {
        try { return JsonSerializer.Deserialize<T>(json, JsonOpts); }
        catch { return null; }
    }

    private void PersistSnapshot()
    {
        // A null path means the store is signed out, so mutations stay in memory only.
        if (_snapshotPath is null) return;
        try
        {
            var envelope = new NotesStoreSnapshot(_synced.ToList(),
                                                  _overlay.Export(),
                                                  _syncCursor,
                                                  _highWaterCount);
            var json = JsonSerializer.Serialize(envelope, JsonOpts);
            // The file is rewritten in place; a failed write is ignored and the in-memory state
            // stays ahead of the disk copy.
            File.WriteAllText(_snapshotPath, json);
        }
        catch
        {
            // Fail soft.
        }
    }

    // ==== Helpers ====

    /// <summary>
    /// Strip the markdown / media marker grammar down to searchable plain text: image
    /// attachments become a marker, links keep their text, fenced code is dropped, heading
    /// and emphasis markers are removed and list markers become bullets. Paragraph breaks
    /// survive; single newlines fold to spaces.
    /// </summary>
    public static string DerivePlainText(string markdown, IReadOnlyList<NoteAttachmentRefInput> attachments)
    {
        var withMedia = Regex.Replace(markdown ?? "",
            @"!\[([^\]]*)\]\(attachment://([A-Za-z0-9_\-]+)\)", "[图片:$1]");
        // The lookahead skips attachment links, although image links were already rewritten above.
        var noLink = Regex.Replace(withMedia, @"\[([^\]]+)\]\((?!attachment://)[^)]+\)", "$1");
        // Fenced code is removed before inline code so that its backticks are not matched as
        // inline spans.
        var noFencedCode = Regex.Replace(noLink, @"```[\s\S]*?```", " ");
        var noCode = Regex.Replace(noFencedCode, @"`([^`]+)`", "$1");
        var stripped = Regex.Replace(noCode, @"(?m)^\s{0,3}#{1,6}\s+", "");
        var noBullets = Regex.Replace(stripped, @"(?m)^\s*[-*+]\s+", "• ");
        var noNumbers = Regex.Replace(noBullets, @"(?m)^\s*\d+\.\s+", "• ");
        var noStrong = Regex.Replace(noNumbers, @"\*\*([^*]+)\*\*", "$1");
        // Paragraph breaks are parked in a control character so the newline folding and whitespace
        // collapsing below cannot merge them; they are restored as a blank line at the end.
        var paragraphMarkers = Regex.Replace(noStrong, @"\n{2,}", ParaPlaceholder).Replace("\n", " ");
        var collapsed = Regex.Replace(paragraphMarkers, @"[ \t]+", " ");
        return collapsed.Replace(ParaPlaceholder, "\n\n").Trim();
    }

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = false,
    };
}
