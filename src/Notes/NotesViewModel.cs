/*
 * Sits between the notes UI and NotesLocalStore: every read and write goes to the store, while
 * this class keeps only the selected filter and the search text. VisibleItems queries the store,
 * narrows Starred locally and orders the result with SortForDisplay. The Append methods derive a
 * title with ResolveTitle before calling Upsert, whereas SaveEdit passes the caller's title
 * through unchanged.
 */
using PeldeNor.Localization;

namespace PeldeNor.Notes;

/// <summary>
/// 语音笔记的"看板语义"视图层（纯 C#，无 XAML 依赖）。
///
/// 看板模型：<see cref="NoteRecord.Boards"/>（直接落库）是主存储。
/// <list type="bullet">
///   <item>append* 把录音写入对应看板（boards 含目标板）</item>
///   <item>Todo 勾选 → <c>Completed=true</c>，保留在 Todo 看板底部灰显</item>
///   <item>收藏 = <c>Starred=true</c>，筛选 <see cref="FilterBoard.Starred"/>。</item>
/// </list>
/// </summary>
public sealed class NotesViewModel
{
    /// <summary>看板筛选。当前为总览 / 备忘模式优先，不做语音聊天。</summary>
    public enum FilterBoard { All, Note, Inspiration, Translation, Todo, Starred }

    private readonly NotesLocalStore _store;

    public NotesViewModel(NotesLocalStore? store = null)
    {
        // When no store is given, a fresh NotesLocalStore is created, so two view models only
        // share notes if the same store is passed to both.
        _store = store ?? new NotesLocalStore();
    }

    public FilterBoard SelectedBoard { get; set; } = FilterBoard.All;

    public string SearchText { get; set; } = "";

    /// <summary>
    /// Subscriptions go straight to the store's Changed event, so handlers are held by the store,
    /// and detaching needs the same delegate instance.
    /// </summary>
    public event System.Action? StoreChanged
    {
        add => _store.Changed += value;
        remove => _store.Changed -= value;
    }

    public static NoteBoardId? ToBoardId(FilterBoard board) => board switch
    {
        FilterBoard.Note => NoteBoardId.Note,
        FilterBoard.Inspiration => NoteBoardId.Inspiration,
        FilterBoard.Translation => NoteBoardId.Translation,
        FilterBoard.Todo => NoteBoardId.Todo,
        _ => null,
    };

    /// <summary>某看板 / 分组的计数（徽标用）。</summary>
    public int BoardCount(FilterBoard board)
    {
        // Starred is a flag, not a board, so it is counted by filtering the store's null-board
        // result. Both branches pass null for the search text rather than SearchText.
        if (board == FilterBoard.Starred)
        {
            return _store.Visible(null, null).Count(n => n.Starred);
        }
        return _store.Visible(ToBoardId(board), null).Count;
    }

    public string EmptyStateTitle => SelectedBoard switch
    {
        FilterBoard.Note => AppL10n.Tr("notes.empty.note.title"),
        FilterBoard.Inspiration => AppL10n.Tr("notes.empty.inspiration.title"),
        FilterBoard.Translation => AppL10n.Tr("notes.empty.translation.title"),
        FilterBoard.Todo => AppL10n.Tr("notes.empty.todo.title"),
        FilterBoard.Starred => AppL10n.Tr("notes.empty.favorites.title"),
        _ => AppL10n.Tr("notes.empty.all.title"),
    };

    public string EmptyStateHint => SelectedBoard switch
    {
        FilterBoard.Note => AppL10n.Tr("notes.empty.note.hint"),
        FilterBoard.Inspiration => AppL10n.Tr("notes.empty.inspiration.hint"),
        FilterBoard.Translation => AppL10n.Tr("notes.empty.translation.hint"),
        FilterBoard.Todo => AppL10n.Tr("notes.empty.todo.hint"),
        FilterBoard.Starred => AppL10n.Tr("notes.empty.favorites.hint"),
        _ => AppL10n.Tr("notes.empty.all.hint"),
    };

    /// <summary>当前可见卡片。
    ///
    /// 排序约定（产品需求，2026-05-26 改）：
    ///   1. 待办中 移 最上面，已完成 的 自动 沉底（同时按"时间倒序"···基线）
    ///   2. 同组内按 CreatedAt 倒序（最近 录入 在前）
    ///   3. 并列时兜底 Title 字典序
    ///
    /// 各看板（<see cref="FilterBoard"/>）的差异：
    ///   - Todo：完整排序（未完成 先，已完成 沉底，内部 时间倒序）
    ///   - Note / Inspiration / Translation：时间倒序（已完成 概念不存在，无视「completed」）
    ///   - All / Starred：同上 时间倒序（收藏夹视为「流」而非「状态板」）
    ///
    /// 此处 只 负责 给 出排列顺序，不 输出 组头 标签。</summary>
    public IReadOnlyList<AccountNoteRecordView> VisibleItems()
    {
        IReadOnlyList<AccountNoteRecordView> items = _store.Visible(ToBoardId(SelectedBoard), SearchText);
        // For Starred, ToBoardId gives null, so the store is asked with no board and favourites
        // are picked out here.
        if (SelectedBoard == FilterBoard.Starred)
        {
            items = items.Where(n => n.Starred).ToList();
        }

        return SortForDisplay(items);
    }

    /// <summary>统一 排序 入口（<see cref="VisibleItems"/> 内部 复用）。
    ///
    /// 比较键（稳定 多排序）：
    ///   1. Todo 看板时：未完成 先、已完成 沉底；
    ///   2. 非 Todo 看板时：忽略 Completed（Memo 只 有「未完成」隐喻）；
    ///   3. CreatedAtMs 降序；
    ///   4. Title 字典序（兜底）。
    ///
    /// ⚠️ 必须 用 <c>OrderBy</c> + <c>ThenBy</c> 链，不能 用 <c>Sort</c>+ <c>Comparison</c>：
    ///   后者 非稳定，并列 项（同一 1970-01-01 等 固定 时间戳）会 导致 反复 刷新 卡片 错位。</summary>
    private IReadOnlyList<AccountNoteRecordView> SortForDisplay(IReadOnlyList<AccountNoteRecordView> items) =>
        items
            .OrderByDescending(IsIncompleteTodo)
            .ThenBy(n => SelectedBoard == FilterBoard.Todo && n.Completed)
            .ThenByDescending(n => n.CreatedAtMs)
            .ThenBy(n => n.Title, StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// First sort key: OrderByDescending puts true ahead of false. Memo-kind notes never match
    /// here, whatever their Completed flag.
    /// </summary>
    private static bool IsIncompleteTodo(AccountNoteRecordView n) =>
        n.Kind == NoteKind.Todo && !n.Completed;

    public AccountNoteRecordView AppendNote(string bodyMarkdown, string? title = null, string sourceTag = "voice") =>
        _store.Upsert(null, NoteKind.Memo, new[] { NoteBoardId.Note }, ResolveTitle(title, bodyMarkdown, "笔记"), bodyMarkdown, starred: false, sourceTag);

    public AccountNoteRecordView AppendInspiration(string bodyMarkdown, string? title = null, string sourceTag = "voice") =>
        _store.Upsert(null, NoteKind.Memo, new[] { NoteBoardId.Inspiration }, ResolveTitle(title, bodyMarkdown, "灵感"), bodyMarkdown, starred: false, sourceTag);

    public AccountNoteRecordView AppendTranslation(string bodyMarkdown, string? title = null, string sourceTag = "voice") =>
        _store.Upsert(null, NoteKind.Memo, new[] { NoteBoardId.Translation }, ResolveTitle(title, bodyMarkdown, "互译"), bodyMarkdown, starred: false, sourceTag);

    public AccountNoteRecordView AppendTodo(string bodyMarkdown, string? title = null, string sourceTag = "voice") =>
        _store.Upsert(null, NoteKind.Todo, new[] { NoteBoardId.Todo }, ResolveTitle(title, bodyMarkdown, "待办"), bodyMarkdown, starred: false, sourceTag);

    /// <summary>编辑保存：创建或更新一条记录，落入指定看板集合。</summary>
    public AccountNoteRecordView SaveEdit(string? noteId, NoteKind kind, IReadOnlyList<NoteBoardId> boards, string? title, string bodyMarkdown, bool starred, bool? completed = null) =>
        _store.Upsert(noteId, kind, boards, title, bodyMarkdown, starred, "local", completed);

    public AccountNoteRecordView? ToggleCompleted(string noteId) => _store.ToggleCompleted(noteId);

    /// <summary>
    /// Linear scan over a store snapshot, using ordinal (case-sensitive) id matching; returns null
    /// when no note has that id.
    /// </summary>
    public AccountNoteRecordView? Find(string noteId) =>
        _store.Snapshot().FirstOrDefault(n => string.Equals(n.NoteId, noteId, StringComparison.Ordinal));

    public bool Delete(string noteId) => _store.Delete(noteId);

    /// <summary>标题：显式非空 → 用；否则取正文首行截断；否则用看板默认名。</summary>
    private static string ResolveTitle(string? title, string body, string fallback)
    {
        if (!string.IsNullOrWhiteSpace(title))
        {
            return title.Trim();
        }

        // A null body is treated as empty. Splitting on both CRLF and LF and skipping blank lines
        // means a body that starts with empty lines still gives its first line of text.
        string firstLine = (body ?? "")
            .Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)
            .FirstOrDefault(l => !string.IsNullOrWhiteSpace(l)) ?? "";
        if (!string.IsNullOrWhiteSpace(firstLine))
        {
            firstLine = firstLine.Trim();
            // Example: the trimmed 47-character line "Buy milk and eggs for the weekend party
            // tonight" becomes "Buy milk and eggs for th..."; a line of exactly 24 characters is
            // kept whole.
            return firstLine.Length > 24 ? firstLine[..24] + "..." : firstLine;
        }

        // Reached only when the body has no non-blank line, so the board name supplied by the
        // Append caller becomes the title.
        return fallback;
    }
}
