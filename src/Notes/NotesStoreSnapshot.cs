using System.Collections.Generic;

namespace PeldeNor.Notes;

/// <summary>
/// On-disk envelope for the Notes cache: the server-acked <see cref="Synced"/> base +
/// the pending local <see cref="Overlay"/>, plus the server delta cursor
/// (<c>null</c> on cold start) and the monotonic count high-water across the binding epoch.
/// </summary>
public sealed record NotesStoreSnapshot(IReadOnlyList<AccountNoteRecordView> Synced,
                                        NotesOverlaySnapshot Overlay,
                                        string? SyncCursor = null,
                                        int HighWaterCount = 0);
