using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PeldeNor.Notes;

/// <summary>本地待同步 upsert/delete 的 UI 层 overlay 快照。</summary>
public sealed record NotesOverlaySnapshot(
    IReadOnlyDictionary<string, AccountNoteRecordView> PendingLocal,
    IReadOnlyList<string> PendingDeleted);

/// <summary>
/// 运行中应用的 notes 同步引擎。
/// 它拥有上下文绑定和磁盘提交语义，而 UI 保持只接收本地 overlay 快照。
/// </summary>
public sealed class NotesSyncEngine
{
    private const int PageLimit = 500;
    private const int MaxPages = 8;

    private readonly NotesApiClient _api;
    private readonly NotesLocalStore _store;
    private readonly string? _deviceId;

    public NotesSyncEngine(NotesApiClient api, NotesLocalStore store, string? deviceId = null)
    {
        _api = api;
        _store = store;
        _deviceId = deviceId;
    }

    /// <summary>
    /// 从给定 cursor 开始拉取 sync 页面（每页 `?limit=500`，最多 8 页）。
    /// `<paramref name="seed"/>` 可来自已有本地行，拉取结果在其上合并 upsert/delete；首页为全量快照时种子作废。
    /// </summary>
    public async Task<(IReadOnlyList<AccountNoteRecordView> Snapshot, string? NextCursor)> FetchAllNotesAsync(
        string? startCursor = null,
        IReadOnlyList<AccountNoteRecordView>? seed = null,
        CancellationToken ct = default)
    {
        var index = new Dictionary<string, AccountNoteRecordView>();
        if (seed is not null)
        {
            foreach (var row in seed)
                index[row.NoteId] = row;
        }

        var nextCursor = startCursor;
        // Starts at startCursor so that when the first page comes back null, the returned cursor
        // is unchanged and the next pull resumes from the same point.
        var finalCursor = startCursor;
        var remaining = MaxPages;
        // At most MaxPages × PageLimit = 8 × 500 = 4000 rows are pulled per call; the rest is left
        // for the next call via the returned cursor.
        while (remaining-- > 0)
        {
            var resp = await _api.SyncAsync(nextCursor, PageLimit, _deviceId, ct).ConfigureAwait(false);
            if (resp is null)
                break;

            // A full snapshot (the server could not resume from the cursor) replaces the seed
            // rows, so notes deleted meanwhile on the server do not stay.
            if (resp.Snapshot.FullSync && nextCursor == startCursor)
                index.Clear();
            foreach (var u in resp.Upserts)
                index[u.NoteId] = u;
            // Deletes are applied after upserts, so a note both upserted and deleted in one page
            // is dropped.
            foreach (var d in resp.Deletes)
                index.Remove(d.NoteId);

            finalCursor = resp.Cursor.Next;
            // Stops when the server reports no more pages or repeats the cursor it was given,
            // which would otherwise refetch the same page until MaxPages runs out.
            if (!resp.Cursor.HasMore || resp.Cursor.Next == nextCursor)
                break;

            nextCursor = resp.Cursor.Next;
        }

        return (new List<AccountNoteRecordView>(index.Values), finalCursor);
    }

    /// <summary>
    /// 运行一次 sync 拉取，并将磁盘提交限制在拉取开始时记录的绑定代次。
    /// 无游标时从空开始全量拉取；有游标时以已同步快照为种子继续合并。
    /// </summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        _store.PrepareForSync();
        // The generation is read before the pull so the commit can be refused if the store was
        // rebound meanwhile.
        var gen = _store.BindGeneration;
        var cursor = _store.SyncCursor;
        var seed = cursor is not null ? _store.SyncedSnapshot() : null;

        var (snapshot, finalCursor) = await FetchAllNotesAsync(cursor, seed, ct).ConfigureAwait(false);
        _store.TryApplySyncedSnapshot(snapshot, finalCursor, gen);
    }
}
