/*
 * Shows a WPF notes panel backed by a shared view model. It lists notes filtered by board and
 * search text, opens a detail overlay for one note, and opens an editor overlay to change it.
 * Every user action or store event funnels into RefreshList, which pushes the filter into the view
 * model and rebuilds the list, and into UpdateFilterButtons, which rebuilds the board buttons with
 * counts. The fields detailNote and editingNote record which note each overlay is showing. The
 * view listens to the store only while it is loaded, and it moves store events onto the UI thread
 * before applying them.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using PeldeNor.AppLifecycle;
using PeldeNor.Localization;
using PeldeNor.Shared;

namespace PeldeNor.Notes;

public partial class NotesView : UserControl
{
    public static IValueConverter BoardTitleConverter { get; } = new NotesBoardTitleConverter();
    /// <summary>
    /// Returns a brush rather than text: a muted grey for All and Note, and the board's tint for
    /// every other board.
    /// </summary>
    public static IValueConverter BoardChipTextConverter { get; } = new NotesBoardChipTextConverter();

    /// <summary>
    /// Font used for the pills and board-button text that this class builds in code rather than in
    /// XAML.
    /// </summary>
    private static System.Windows.Media.FontFamily ZpixFont => PixelType.CnFont;

    public static IValueConverter BoardChipStrokeConverter { get; } = new NotesBoardChipStrokeConverter();

    private readonly NotesViewModel vm;
    /// <summary>
    /// The active filter; it starts at All, so the first refresh lists every visible note.
    /// </summary>
    private NotesBoard selectedBoard = NotesBoard.All;
    /// <summary>
    /// Pairs the subscribe in OnLoaded with the unsubscribe in OnUnloaded, because Loaded can fire
    /// again without a matching Unloaded and the handler must not be added twice.
    /// </summary>
    private bool _storeChangedSubscribed;
    /// <summary>
    /// Record open in the editor overlay, or null when the editor is closed; save and cancel both
    /// clear it.
    /// </summary>
    private AccountNoteRecordView? editingNote;
    /// <summary>
    /// Record shown in the detail overlay; it stays set while the editor is open, so save or cancel
    /// can return to the detail view.
    /// </summary>
    private AccountNoteRecordView? detailNote;
    /// <summary>
    /// Generation counter for RefreshList; a batch callback queued by an older refresh sees a
    /// different value and stops adding items.
    /// </summary>
    private int _refreshGen;

    /// <summary>
    /// Parameterless constructor that uses the shared view model, so every view created this way
    /// shows the same store.
    /// </summary>
    public NotesView()
        : this(AppServices.SharedNotesViewModel())
    {
    }

    public NotesView(NotesViewModel viewModel)
    {
        vm = viewModel;
        InitializeComponent();
        SearchPlaceholder.Text = AppL10n.Tr("notes.search.placeholder");
        NewNotePlaceholder.Text = AppL10n.Tr("notes.windows.newPlaceholder");
        NewNoteButton.Content = AppL10n.Tr("notes.windows.newButton");
        HeaderTitle.Text = AppL10n.Tr("notes.header");
        EditorTitleText.Text = AppL10n.Tr("notes.editor.edit");
        TitleLabelText.Text = AppL10n.Tr("notes.windows.titleLabel");
        BodyLabelText.Text = AppL10n.Tr("notes.windows.bodyLabel");
        EditStar.Content = AppL10n.Tr("notes.windows.favoriteCheck");
        EditorCancelButton.Content = AppL10n.Tr("notes.editor.cancel");
        EditorSaveButton.Content = AppL10n.Tr("notes.windows.saveShort");
        // Fills the list right away; store events are only heard after Loaded subscribes.
        RefreshList();
        UpdateFilterButtons();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_storeChangedSubscribed)
        {
            return;
        }

        vm.StoreChanged += OnStoreChanged;
        _storeChangedSubscribed = true;
        // Refreshes again after subscribing, because any store change made while the view was
        // unloaded raised no handler here.
        RefreshList();
        UpdateFilterButtons();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (!_storeChangedSubscribed)
        {
            return;
        }

        vm.StoreChanged -= OnStoreChanged;
        _storeChangedSubscribed = false;
    }

    private void OnStoreChanged()
    {
        // The store may raise its event on another thread. Invoke runs the update synchronously on
        // the UI thread, and the raising thread waits until it finishes.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(ApplyStoreChange);
            return;
        }

        ApplyStoreChange();
    }

    /// <summary>
    /// Refreshes the list and counts, then re-fetches the open detail note by id so the overlay
    /// shows the stored version. If the note is gone, the overlay closes. The editor overlay is
    /// left as it is.
    /// </summary>
    private void ApplyStoreChange()
    {
        RefreshList();
        UpdateFilterButtons();
        if (detailNote != null && DetailOverlay.Visibility == Visibility.Visible)
        {
            var updated = vm.Find(detailNote.NoteId);
            if (updated != null)
            {
                ShowDetail(updated);
            }
            else
            {
                detailNote = null;
                DetailOverlay.Visibility = Visibility.Collapsed;
            }
        }
    }

    /// <summary>
    /// Converts the view's board enum to the view model's filter enum; All and any unlisted value
    /// map to All.
    /// </summary>
    private static NotesViewModel.FilterBoard ToFilterBoard(NotesBoard b) => b switch
    {
        NotesBoard.Note => NotesViewModel.FilterBoard.Note,
        NotesBoard.Inspiration => NotesViewModel.FilterBoard.Inspiration,
        NotesBoard.Translation => NotesViewModel.FilterBoard.Translation,
        NotesBoard.Todo => NotesViewModel.FilterBoard.Todo,
        NotesBoard.Starred => NotesViewModel.FilterBoard.Starred,
        _ => NotesViewModel.FilterBoard.All,
    };

    private static NoteModel ToDisplay(AccountNoteRecordView r)
    {
        var board = r.PrimaryBoardId ?? (r.BoardIds.Count > 0 ? r.BoardIds[0] : NoteBoardId.Note);
        var displayBoard = board switch
        {
            NoteBoardId.Inspiration => NotesBoard.Inspiration,
            NoteBoardId.Translation => NotesBoard.Translation,
            NoteBoardId.Todo => NotesBoard.Todo,
            _ => NotesBoard.Note,
        };
        return new NoteModel(
            r.NoteId,
            string.IsNullOrEmpty(r.Title) ? "(无标题)" : r.Title,
            r.PlainText,
            System.DateTimeOffset.FromUnixTimeMilliseconds(r.CreatedAtMs),
            displayBoard,
            r.Starred);
    }

    private void BoardButton_Click(object sender, RoutedEventArgs e)
    {
        // Only buttons whose Tag string parses as a NotesBoard name change the filter; any other
        // click is ignored.
        if (sender is Button button
            && button.Tag as string is { } tag
            && System.Enum.TryParse<NotesBoard>(tag, out var board))
        {
            selectedBoard = board;
            RefreshList();
            UpdateFilterButtons();
        }
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The whitespace test means a search box holding only spaces still shows its placeholder.
        SearchPlaceholder.Visibility = string.IsNullOrWhiteSpace(SearchBox.Text)
            ? Visibility.Visible
            : Visibility.Collapsed;
        RefreshList();
    }

    private void NewNoteBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Unlike the search box, any character here, including a space, hides the placeholder.
        NewNotePlaceholder.Visibility = string.IsNullOrEmpty(NewNoteBox.Text)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// A blank text adds nothing; otherwise the note is added as one written by hand ("local").
    /// </summary>
    private void NewNote_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(NewNoteBox.Text))
        {
            return;
        }

        // Surrounding whitespace is trimmed before storing. The list and counts are refreshed
        // directly below, then the input box is emptied.
        vm.AppendNote(NewNoteBox.Text.Trim(), sourceTag: "local");
        NewNoteBox.Clear();
        RefreshList();
        UpdateFilterButtons();
    }

    private void NotesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Opens the full record because the list item holds only display fields, with no markdown,
        // source or attachments. A record that no longer exists is ignored.
        if (NotesList.SelectedItem is not NoteModel m)
        {
            return;
        }

        var record = vm.Find(m.Id);
        if (record == null)
        {
            return;
        }

        ShowDetail(record);
    }

    private void ShowDetail(AccountNoteRecordView record)
    {
        detailNote = record;
        var displayBoard = ToDisplayBoard(record);
        DetailTitle.Text = string.IsNullOrEmpty(record.Title) ? "(无标题)" : record.Title;
        var body = !string.IsNullOrEmpty(record.BodyMarkdown) ? record.BodyMarkdown : record.PlainText;
        MarkdownNoteRenderer.ApplyTo(DetailBody, string.IsNullOrWhiteSpace(body) ? "暂无正文" : body);
        var sourceDetail = SourceDetailText(record.SourceTag);
        if (string.IsNullOrEmpty(sourceDetail))
        {
            DetailSource.Visibility = Visibility.Collapsed;
        }
        else
        {
            DetailSource.Text = sourceDetail;
            DetailSource.Visibility = Visibility.Visible;
        }

        DetailTagsRow.Children.Clear();
        DetailTagsRow.Children.Add(MakeTagPill(BoardTitle(displayBoard), NotesBoardTints.BrushFor(displayBoard)));
        var badge = SourceBadgeText(record.SourceTag);
        if (!string.IsNullOrEmpty(badge))
        {
            // Neutral light grey for the source pill, so it stands apart from the tinted board
            // pill.
            DetailTagsRow.Children.Add(MakeTagPill(badge, new SolidColorBrush(System.Windows.Media.Color.FromArgb(0xB8, 0xE3, 0xE8, 0xEF))));
        }

        if (record.Kind == NoteKind.Todo)
        {
            DetailTagsRow.Children.Add(MakeTagPill(record.Completed ? "已完成" : "进行中", new SolidColorBrush(record.Completed ? System.Windows.Media.Color.FromRgb(34, 211, 122) : System.Windows.Media.Color.FromRgb(245, 160, 35))));
        }

        if (record.Kind == NoteKind.Todo)
        {
            DetailToggleCompleteButton.Visibility = Visibility.Visible;
            DetailToggleCompleteButton.Content = record.Completed ? "恢复进行中" : "标记完成";
        }
        else
        {
            DetailToggleCompleteButton.Visibility = Visibility.Collapsed;
        }

        DetailOverlay.Visibility = Visibility.Visible;
        EditorOverlay.Visibility = Visibility.Collapsed;
    }

    private void DetailBack_Click(object sender, RoutedEventArgs e)
    {
        detailNote = null;
        DetailOverlay.Visibility = Visibility.Collapsed;
        // Clearing the selection lets the same note be opened again, since reselecting a
        // still-selected item raises no SelectionChanged.
        NotesList.SelectedItem = null;
        RefreshList();
    }

    private void DetailToggleComplete_Click(object sender, RoutedEventArgs e)
    {
        if (detailNote == null)
        {
            return;
        }

        // ToggleCompleted returns the updated record, or null; on null the overlay keeps showing
        // the old state.
        var updated = vm.ToggleCompleted(detailNote.NoteId);
        if (updated != null)
        {
            ShowDetail(updated);
        }

        UpdateFilterButtons();
    }

    private void DetailEdit_Click(object sender, RoutedEventArgs e)
    {
        if (detailNote is not { } record)
        {
            return;
        }

        OpenEditor(record);
    }

    private void DetailDelete_Click(object sender, RoutedEventArgs e)
    {
        if (detailNote == null)
        {
            return;
        }

        // Any answer other than OK, including closing the dialog, cancels the delete.
        var confirm = MessageBox.Show(
            "删除后无法恢复，确定要删除吗？",
            "确认删除",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.OK)
        {
            return;
        }

        // After deleting, the detail state, overlay and selection are all cleared, so nothing
        // still points at the removed id.
        vm.Delete(detailNote.NoteId);
        detailNote = null;
        DetailOverlay.Visibility = Visibility.Collapsed;
        NotesList.SelectedItem = null;
        RefreshList();
        UpdateFilterButtons();
    }

    private NoteBoardId draftBoard = NoteBoardId.Note;

    private void OpenEditor(AccountNoteRecordView record)
    {
        editingNote = record;
        draftBoard = record.PrimaryBoardId ?? (record.BoardIds.Count > 0 ? record.BoardIds[0] : NoteBoardId.Note);
        EditTitle.Text = record.Title;
        EditBody.Text = !string.IsNullOrEmpty(record.BodyMarkdown) ? record.BodyMarkdown : record.PlainText;
        EditStar.IsChecked = record.Starred;
        var isTodo = record.Kind == NoteKind.Todo;
        EditBoardChipRow.Visibility = isTodo ? Visibility.Collapsed : Visibility.Visible;
        EditTodoTag.Visibility = isTodo ? Visibility.Visible : Visibility.Collapsed;
        EditCompleted.Visibility = isTodo ? Visibility.Visible : Visibility.Collapsed;
        EditCompleted.IsChecked = record.Completed;
        EditDueRow.Visibility = isTodo ? Visibility.Visible : Visibility.Collapsed;
        // The due hint is cleared on every open so text from a previous note does not carry over.
        EditDueHint.Text = "";
        EditSourceIcon.Text = SourceIcon(record.SourceTag);
        EditSourceTitle.Text = SourceTitleText(record.SourceTag);
        EditSourceSubtitle.Text = "未保存的修改";
        if (isTodo)
        {
            EditAttachmentsSection.Visibility = Visibility.Collapsed;
        }
        else
        {
            EditAttachmentsSection.Visibility = Visibility.Visible;
            var hasAttachments = record.Attachments.Count > 0;
            EditAttachmentsList.ItemsSource = record.Attachments;
            // Either the attachment list or the empty message is shown, never both.
            EditAttachmentsList.Visibility = hasAttachments ? Visibility.Visible : Visibility.Collapsed;
            EditAttachmentsEmpty.Visibility = hasAttachments ? Visibility.Collapsed : Visibility.Visible;
        }

        UpdateEditBoardChips();
        EditorOverlay.Visibility = Visibility.Visible;
        DetailOverlay.Visibility = Visibility.Collapsed;
    }

    private void EditBoardChip_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button b
            && b.Tag as string is { } tag
            && System.Enum.TryParse<NotesBoard>(tag, out var board))
        {
            draftBoard = board switch
            {
                NotesBoard.Inspiration => NoteBoardId.Inspiration,
                NotesBoard.Translation => NoteBoardId.Translation,
                _ => NoteBoardId.Note,
            };
            UpdateEditBoardChips();
        }
    }

    private void UpdateEditBoardChips()
    {
        HighlightChip(EditBoardNote, draftBoard == NoteBoardId.Note, NotesBoard.Note);
        HighlightChip(EditBoardInspiration, draftBoard == NoteBoardId.Inspiration, NotesBoard.Inspiration);
        HighlightChip(EditBoardTranslation, draftBoard == NoteBoardId.Translation, NotesBoard.Translation);
    }

    /// <summary>
    /// Alpha 46 of 255 gives roughly an 18% tint fill when on, with a 115-alpha tint border. When
    /// off, the fill is transparent with a grey border and muted text.
    /// </summary>
    private static void HighlightChip(Button chip, bool on, NotesBoard board)
    {
        var tint = NotesBoardTints.BrushFor(board).Color;
        chip.Background = on
            ? new SolidColorBrush(System.Windows.Media.Color.FromArgb(46, tint.R, tint.G, tint.B))
            : System.Windows.Media.Brushes.Transparent;
        chip.BorderBrush = new SolidColorBrush(on
            ? System.Windows.Media.Color.FromArgb(115, tint.R, tint.G, tint.B)
            : System.Windows.Media.Color.FromArgb(46, 88, 103, 132));
        chip.Foreground = new SolidColorBrush(on ? tint : System.Windows.Media.Color.FromArgb(184, 227, 232, 239));
    }

    private void SaveEdit_Click(object sender, RoutedEventArgs e)
    {
        if (editingNote == null)
        {
            return;
        }

        var isTodo = editingNote.Kind == NoteKind.Todo;
        var boards = isTodo ? editingNote.BoardIds : new[] { draftBoard };
        bool? completed = isTodo ? EditCompleted.IsChecked == true : null;
        vm.SaveEdit(
            editingNote.NoteId,
            editingNote.Kind,
            boards,
            EditTitle.Text,
            EditBody.Text,
            EditStar.IsChecked == true,
            completed);
        editingNote = null;
        EditorOverlay.Visibility = Visibility.Collapsed;
        // When the editor was opened from the detail view, the detail view reopens with the
        // re-fetched record; if that record is gone, the overlay closes and the list refreshes.
        if (detailNote != null)
        {
            var updated = vm.Find(detailNote.NoteId);
            if (updated != null)
            {
                ShowDetail(updated);
            }
            else
            {
                DetailOverlay.Visibility = Visibility.Collapsed;
                RefreshList();
            }
        }
        else
        {
            RefreshList();
        }

        UpdateFilterButtons();
    }

    private void CancelEdit_Click(object sender, RoutedEventArgs e)
    {
        // Cancel discards the editor fields without calling the store, then shows the detail
        // overlay again if it was the starting point.
        editingNote = null;
        EditorOverlay.Visibility = Visibility.Collapsed;
        if (detailNote != null)
        {
            DetailOverlay.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Same board rule as ToDisplay: primary board, then first board id, then Note.
    /// </summary>
    private static NotesBoard ToDisplayBoard(AccountNoteRecordView r)
    {
        var board = r.PrimaryBoardId ?? (r.BoardIds.Count > 0 ? r.BoardIds[0] : NoteBoardId.Note);
        return board switch
        {
            NoteBoardId.Inspiration => NotesBoard.Inspiration,
            NoteBoardId.Translation => NotesBoard.Translation,
            NoteBoardId.Todo => NotesBoard.Todo,
            _ => NotesBoard.Note,
        };
    }

    /// <summary>
    /// Hard-coded labels for the detail pills, unlike the localized keys used by the buttons; any
    /// unlisted board gets the Note label.
    /// </summary>
    private static string BoardTitle(NotesBoard board) => board switch
    {
        NotesBoard.Inspiration => "灵感",
        NotesBoard.Translation => "互译",
        NotesBoard.Todo => "待办",
        NotesBoard.Starred => "已收藏",
        NotesBoard.All => "全部",
        _ => "笔记",
    };

    /// <summary>
    /// Ordinal, case-sensitive substring tests: voice, quick_echo or dictation anywhere in the tag
    /// picks the first glyph, and every other tag, including an empty one, picks the second.
    /// </summary>
    private static string SourceIcon(string sourceTag)
        => sourceTag.Contains("voice", System.StringComparison.Ordinal)
            || sourceTag.Contains("quick_echo", System.StringComparison.Ordinal)
            || sourceTag.Contains("dictation", System.StringComparison.Ordinal)
                ? "♪"
                : "✎";

    /// <summary>
    /// Checks run in order and the first match wins, so a tag containing both voice and dictation
    /// gets the voice label. Unknown tags fall back to the same label as an empty tag.
    /// </summary>
    private static string SourceTitleText(string sourceTag)
    {
        if (string.IsNullOrEmpty(sourceTag))
        {
            return "本地编辑";
        }

        if (sourceTag.Contains("voice", System.StringComparison.Ordinal))
        {
            return "语音";
        }

        if (sourceTag.Contains("quick_echo", System.StringComparison.Ordinal))
        {
            return "九宫格";
        }

        if (sourceTag.Contains("dictation", System.StringComparison.Ordinal))
        {
            return "听写";
        }

        if (sourceTag.Contains("auto_note", System.StringComparison.Ordinal))
        {
            return "自动笔记";
        }

        return "本地编辑";
    }

    /// <summary>
    /// Only an empty tag or exactly "local" gives no badge. A tag such as local_sync matches no
    /// keyword and gets the fallback local-edit label as its badge.
    /// </summary>
    private static string SourceBadgeText(string sourceTag)
        => string.IsNullOrEmpty(sourceTag) || sourceTag == "local" ? "" : SourceTitleText(sourceTag);

    private static string SourceDetailText(string sourceTag)
    {
        var badge = SourceBadgeText(sourceTag);
        // Empty when there is no badge, so ShowDetail can hide the source line entirely.
        return string.IsNullOrEmpty(badge) ? "" : "来源 · " + badge;
    }

    /// <summary>
    /// Derives every colour from one base colour: the brush's colour when it is a SolidColorBrush,
    /// otherwise a light grey. The fill uses alpha 31 (about 12%), the border alpha 85, and the
    /// text is fully opaque.
    /// </summary>
    private FrameworkElement MakeTagPill(string text, System.Windows.Media.Brush tintBrush)
    {
        System.Windows.Media.Color textColor;
        if (tintBrush is SolidColorBrush scb)
        {
            textColor = scb.Color;
        }
        else
        {
            textColor = System.Windows.Media.Color.FromRgb(217, 222, 235);
        }

        var pill = new Border
        {
            Padding = new Thickness(10, 4, 10, 4),
            Margin = new Thickness(0, 0, 8, 0),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(31, textColor.R, textColor.G, textColor.B)),
            BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(85, textColor.R, textColor.G, textColor.B)),
            Child = new TextBlock
            {
                Text = text,
                Foreground = new SolidColorBrush(textColor),
                FontFamily = ZpixFont,
                FontSize = 14,
            },
        };
        return pill;
    }

    private sealed class NotesBoardTitleConverter : IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            // Any value that is not a NotesBoard, null included, gets the All label.
            var key = value is NotesBoard b
                ? b switch
                {
                    NotesBoard.Note => "notes.board.note",
                    NotesBoard.Inspiration => "notes.board.inspiration",
                    NotesBoard.Translation => "notes.board.translation",
                    NotesBoard.Todo => "notes.board.todo",
                    NotesBoard.Starred => "notes.board.favorites",
                    _ => "notes.board.all",
                }
                : "notes.board.all";
            return AppL10n.Tr(key);
        }

        /// <summary>
        /// The bindings are one-way; converting back is not supported.
        /// </summary>
        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
            => throw new System.NotSupportedException();
    }

    private sealed class NotesBoardChipTextConverter : IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            var board = value is NotesBoard b ? b : NotesBoard.All;
            if (board == NotesBoard.All || board == NotesBoard.Note)
            {
                return new SolidColorBrush(System.Windows.Media.Color.FromArgb(148, 169, 178, 191));
            }

            return NotesBoardTints.BrushFor(board);
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
            => throw new System.NotSupportedException();
    }

    /// <summary>
    /// All and Note get the neutral grey stroke; other boards get their tint at alpha 128, about
    /// half opacity.
    /// </summary>
    private sealed class NotesBoardChipStrokeConverter : IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            var board = value is NotesBoard b ? b : NotesBoard.All;
            if (board == NotesBoard.All || board == NotesBoard.Note)
            {
                return new SolidColorBrush(System.Windows.Media.Color.FromArgb(46, 88, 103, 132));
            }

            var tint = NotesBoardTints.BrushFor(board).Color;
            return new SolidColorBrush(System.Windows.Media.Color.FromArgb(128, tint.R, tint.G, tint.B));
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
            => throw new System.NotSupportedException();
    }

    /// <summary>
    /// Pushes the board and search text into the view model, then snapshots its visible items. The
    /// snapshot goes into a fresh collection: the first 36 items are added at once and the rest in
    /// chunks of 36 at Background priority, so a long list does not block input. For example, 100
    /// items give 36 now, then items 36 to 71, then 72 to 99 in two later callbacks.
    /// </summary>
    private void RefreshList()
    {
        vm.SelectedBoard = ToFilterBoard(selectedBoard);
        vm.SearchText = SearchBox.Text;
        var items = vm.VisibleItems().Select(ToDisplay).ToList();
        var gen = ++_refreshGen;
        var oc = new System.Collections.ObjectModel.ObservableCollection<NoteModel>();
        // A new collection is bound on each refresh, so callbacks from an older refresh only touch
        // a collection that is no longer displayed, and they stop at the generation check.
        NotesList.ItemsSource = oc;
        const int firstBatch = 36;
        const int chunk = 36;
        void AddFrom(int from)
        {
            if (gen != _refreshGen) return; // stale — a newer refresh took over
            int to = System.Math.Min(items.Count, from + chunk);
            for (int i = from; i < to; i++) oc.Add(items[i]);
            if (to < items.Count) Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () => AddFrom(to));
        }
        for (int i = 0; i < items.Count && i < firstBatch; i++) oc.Add(items[i]);
        if (items.Count > firstBatch) Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () => AddFrom(firstBatch));
        // The count uses the full snapshot, so it is correct before the deferred batches finish.
        CountLabel.Text = string.Format(AppL10n.Tr("notes.count_fmt"), items.Count);
        if (items.Count == 0)
        {
            // Empty-state text comes from the view model, so it can depend on the current filter
            // and search.
            EmptyStateTitle.Text = vm.EmptyStateTitle;
            EmptyStateHint.Text = vm.EmptyStateHint;
            EmptyState.Visibility = Visibility.Visible;
            NotesList.Visibility = Visibility.Collapsed;
        }
        else
        {
            EmptyState.Visibility = Visibility.Collapsed;
            NotesList.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Rebuilds all six board buttons; each one asks the view model for a fresh count.
    /// </summary>
    private void UpdateFilterButtons()
    {
        UpdateBoardButton(AllButton, NotesBoard.All);
        UpdateBoardButton(NoteButton, NotesBoard.Note);
        UpdateBoardButton(InspirationButton, NotesBoard.Inspiration);
        UpdateBoardButton(TranslationButton, NotesBoard.Translation);
        UpdateBoardButton(TodoButton, NotesBoard.Todo);
        UpdateBoardButton(StarredButton, NotesBoard.Starred);
    }

    /// <summary>
    /// The selected button gets a faint fill (alpha 26) and a stronger border (alpha 122) in its
    /// tint. All has no board tint, so it uses a fixed colour. Unselected buttons use muted text
    /// and a grey border.
    /// </summary>
    private void UpdateBoardButton(Button button, NotesBoard board)
    {
        var isSelected = selectedBoard == board;
        var titleTint = board == NotesBoard.All
            ? System.Windows.Media.Color.FromRgb(19, 221, 236)
            : NotesBoardTints.BrushFor(board).Color;
        var muted = System.Windows.Media.Color.FromArgb(184, 227, 232, 239);
        var mutedCount = System.Windows.Media.Color.FromArgb(148, 169, 178, 191);
        var unselectedStroke = System.Windows.Media.Color.FromArgb(46, 88, 103, 132);
        button.Background = isSelected
            ? new SolidColorBrush(System.Windows.Media.Color.FromArgb(26, titleTint.R, titleTint.G, titleTint.B))
            : System.Windows.Media.Brushes.Transparent;
        button.BorderBrush = new SolidColorBrush(isSelected
            ? System.Windows.Media.Color.FromArgb(122, titleTint.R, titleTint.G, titleTint.B)
            : unselectedStroke);
        var titleColor = isSelected ? titleTint : muted;
        var countColor = isSelected ? titleTint : mutedCount;
        button.Content = BuildBoardButtonContent(board, titleColor, countColor);
    }

    /// <summary>
    /// Builds new content on every update: a localized title plus the board's count, formatted with
    /// the invariant culture so the digits stay plain.
    /// </summary>
    private FrameworkElement BuildBoardButtonContent(NotesBoard board, System.Windows.Media.Color titleColor, System.Windows.Media.Color countColor)
    {
        var title = board switch
        {
            NotesBoard.Note => "notes.board.note",
            NotesBoard.Inspiration => "notes.board.inspiration",
            NotesBoard.Translation => "notes.board.translation",
            NotesBoard.Todo => "notes.board.todo",
            NotesBoard.Starred => "notes.board.favorites",
            _ => "notes.board.all",
        };
        var fontFamily = ZpixFont;
        var stack = new StackPanel { Orientation = Orientation.Horizontal };
        stack.Children.Add(new TextBlock
        {
            Text = AppL10n.Tr(title),
            FontFamily = fontFamily,
            FontSize = 14,
            Foreground = new SolidColorBrush(titleColor),
            VerticalAlignment = VerticalAlignment.Center,
        });
        stack.Children.Add(new TextBlock
        {
            Text = vm.BoardCount(ToFilterBoard(board)).ToString(CultureInfo.InvariantCulture),
            FontFamily = fontFamily,
            FontSize = 14,
            Margin = new Thickness(7, 0, 0, 0),
            Foreground = new SolidColorBrush(countColor),
            VerticalAlignment = VerticalAlignment.Center,
        });
        return stack;
    }
}
