using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using PeldeNor.AppLifecycle;
using PeldeNor.Localization;
using PeldeNor.QuickEcho;
using PeldeNor.Shared;
using PeldeNor.Util;

namespace PeldeNor.Calendar;

/// <summary>
/// 日历 Tab —— 完全走账号内嵌的本地存储模式。
/// 4 个能力补完：
///   1) 数据真接 storage/account/<hash>/calendar-cache/calendar.json（不再假演示）。
///   2) 新建事件（"+ 新建" 按钮）
///   3) 编辑事件（点任一事件卡片 → 详情浮层 → 编辑浮层）
///   4) 删除事件（详情浮层里的"删除"按钮）
/// </summary>
public partial class CalendarView : UserControl
{
    /// <summary>
    /// Upper limit on event chips drawn in one day cell; with 5 titles, 2 chips are shown followed
    /// by a "more" line for the other 3.
    /// </summary>
    private const int MaxChipsPerCell = 2;
    /// <summary>
    /// The record open in the detail overlay. It stays set while the editor is open so that a
    /// cancel can restore the detail view. Delete, close and save clear it.
    /// </summary>
    private AccountCalendarEventRecord? _detailRecord;

    /// <summary>
    /// The parameterless constructor used by XAML, which takes the app-wide shared store.
    /// </summary>
    public CalendarView() : this(AppServices.SharedCalendarStore())
    {
    }

    public CalendarView(CalendarStore store)
    {
        // Store is assigned before InitializeComponent, so it is already set when the named
        // elements are created and the DataContext is set.
        Store = store;
        InitializeComponent();
        DataContext = Store;
        VoiceQuickText.Text = AppL10n.Tr("cal.quickVoice");
        VoiceShortcutHint.Text = string.Format(AppL10n.Tr("cal.shortcutHint_fmt"), "Alt + Space");
        VoiceThenTapText.Text = AppL10n.Tr("cal.thenTapSlot");
        NoEventsText.Text = AppL10n.Tr("cal.noEvents");

        // Subscribed here and again in HandleLoaded. The unsubscribe there keeps at most one copy
        // of this handler attached.
        Store.PropertyChanged += HandleStorePropertyChanged;
        // Keeps the empty-agenda text in step as the selected day's event list changes. This holds
        // whatever the Store's HasNoAgenda notifications do.
        Store.SelectedDateEvents.CollectionChanged +=
            (_, _) => SyncAgendaEmptyState();
        EventEditor.Saved += HandleEditorSaved;
        EventEditor.Deleted += HandleEditorDeleted;
        EventEditor.Cancelled += HandleEditorCancelled;
        EventDetail.EditRequested += HandleDetailEditRequested;
        EventDetail.DeleteRequested += HandleDetailDeleteRequested;
        EventDetail.Closed += HandleDetailClosed;
        Loaded += HandleLoaded;
        Unloaded += HandleUnloaded;
    }

    public CalendarStore Store { get; }

    // ------------------------------------------------------------ 生命周期

    private void HandleLoaded(object sender, RoutedEventArgs e)
    {
        // Removing before adding stops repeated Loaded events, or the constructor's subscription,
        // from attaching the handler twice. Two copies would rebuild the grid twice per change.
        Store.PropertyChanged -= HandleStorePropertyChanged;
        Store.PropertyChanged += HandleStorePropertyChanged;
        // Catches up on any month change that happened while the control was unloaded and not
        // listening.
        RebuildMonthGrid();
        SyncAgendaEmptyState();
    }

    private void HandleUnloaded(object sender, RoutedEventArgs e)
    {
        // After this, month changes no longer rebuild the grid until the control is loaded
        // again, since Loaded re-subscribes.
        Store.PropertyChanged -= HandleStorePropertyChanged;
    }

    private void HandleStorePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these two property names are handled. Other store changes reach the UI through
        // bindings.
        if (e.PropertyName == nameof(Store.MonthCells))
        {
            RebuildMonthGrid();
        }
        else if (e.PropertyName == nameof(Store.HasNoAgenda))
        {
            SyncAgendaEmptyState();
        }
    }

    /// <summary>"暂无安排" 与 EventsList 互斥显示——以 HasNoAgenda 为判据。</summary>
    private void SyncAgendaEmptyState()
    {
        var empty = Store.HasNoAgenda;
        NoEventsText.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        EventsList.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
    }

    // ------------------------------------------------------------ 操作栏

    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        // The task is discarded, so the click returns at once while the refresh runs on.
        _ = Store.RefreshFromBackendAsync();
    }

    private void PreviousMonthButton_Click(object sender, RoutedEventArgs e)
    {
        Store.ShowPreviousMonth();
    }

    private void NextMonthButton_Click(object sender, RoutedEventArgs e)
    {
        Store.ShowNextMonth();
    }

    private void TodayButton_Click(object sender, RoutedEventArgs e)
    {
        Store.ShowToday();
    }

    private void DayButton_Click(object sender, RoutedEventArgs e)
    {
        // Tag holds the cell's date, set in CreateDayButton. A Tag of any other type makes the
        // click do nothing.
        if (sender is Button button && button.Tag is DateTime day)
        {
            Store.SelectDate(day);
        }
    }

    private void NewEventButton_Click(object sender, RoutedEventArgs e)
    {
        // The time of day in SelectedDate is dropped. The new event is pre-filled with the
        // selected day only.
        var day = DateOnly.FromDateTime(Store.SelectedDate);
        EventEditor.Begin(CalendarEventEditorViewModel.ForNew(day), Store.Local);
        EditorOverlay.Visibility = Visibility.Visible;
    }

    /// <summary>The local toggle raises the store's change, which reloads the todo card.</summary>
    private void TodoCheckBox_Click(object sender, RoutedEventArgs e)
    {
        if (sender is CheckBox { Tag: string todoId }) Store.Local.ToggleTodo(todoId);
    }

    private void VoiceCtaButton_Click(object sender, RoutedEventArgs e)
    {
        QuickEchoPanelWindow.ShowShared();
    }

    // ------------------------------------------------------------ 详情 / 编辑 / 删除

    private void EventsList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Also returns on the null selection caused by the reset further down. That reset raises
        // SelectionChanged again.
        if (EventsList.SelectedItem is not CalendarEventModel item) return;

        AccountCalendarEventRecord? record = null;
        // 详情查看走全量本地记录，不被"今天起"保留窗截断
        foreach (var candidate in Store.Local.Events())
        {
            if (candidate.EventId == item.Id)
            {
                record = candidate;
                break;
            }
        }

        // 清空选择——避免下次再点同一条不触发
        EventsList.SelectedItem = null;

        // An item with no matching local record clears the selection but opens no overlay.
        if (record is null) return;

        _detailRecord = record;
        EventDetail.Show(record);
        DetailOverlay.Visibility = Visibility.Visible;
    }

    private void HandleDetailEditRequested(object? sender, EventArgs e)
    {
        // Records the editor model rejects as not editable are ignored, and the detail overlay
        // stays open.
        if (_detailRecord is null || !CalendarEventEditorViewModel.IsEditableRecord(_detailRecord)) return;
        EventEditor.Begin(CalendarEventEditorViewModel.ForExisting(_detailRecord), Store.Local);
        DetailOverlay.Visibility = Visibility.Collapsed;
        EditorOverlay.Visibility = Visibility.Visible;
    }

    private void HandleDetailDeleteRequested(object? sender, EventArgs e)
    {
        // The overlay is closed and the store reloaded even when no record was held.
        if (_detailRecord is not null) Store.Local.DeleteEvent(_detailRecord.EventId);
        _detailRecord = null;
        DetailOverlay.Visibility = Visibility.Collapsed;
        // Reloading from local storage refreshes the grid and agenda after the deletion.
        Store.ReloadFromLocal();
    }

    private void HandleDetailClosed(object? sender, EventArgs e)
    {
        _detailRecord = null;
        DetailOverlay.Visibility = Visibility.Collapsed;
    }

    private void HandleEditorSaved(object? sender, EventArgs e)
    {
        // Save and delete in the editor end the same way: both overlays are closed and the store
        // is reloaded.
        CloseEditorAndRefresh();
    }

    private void HandleEditorDeleted(object? sender, EventArgs e)
    {
        CloseEditorAndRefresh();
    }

    private void HandleEditorCancelled(object? sender, EventArgs e)
    {
        EditorOverlay.Visibility = Visibility.Collapsed;
        // Begin 时详情浮层刚被收起；若编辑器是从详情而来，把详情原样带回。
        if (_detailRecord is not null)
        {
            EventDetail.Show(_detailRecord);
            DetailOverlay.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Clears _detailRecord here, unlike cancel. After a save or delete there is no earlier detail
    /// to return to.
    /// </summary>
    private void CloseEditorAndRefresh()
    {
        EditorOverlay.Visibility = Visibility.Collapsed;
        DetailOverlay.Visibility = Visibility.Collapsed;
        _detailRecord = null;
        Store.ReloadFromLocal();
    }

    // ------------------------------------------------------------ 月历格子渲染

    private void RebuildMonthGrid()
    {
        // Returns without doing anything if the named grid does not exist yet.
        if (MonthGrid is null) return;
        // The grid is torn down and rebuilt on each MonthCells change. Old buttons go away with
        // their Click handlers.
        MonthGrid.Children.Clear();
        MonthGrid.RowDefinitions.Clear();
        MonthGrid.ColumnDefinitions.Clear();

        for (var c = 0; c < 7; c++) MonthGrid.ColumnDefinitions.Add(new ColumnDefinition());
        for (var r = 0; r < 6; r++) MonthGrid.RowDefinitions.Add(new RowDefinition());

        // Cells are placed row by row, seven to a row. The cell at index 9 lands in row 1, column
        // 2.
        var index = 0;
        foreach (var cell in Store.MonthCells)
        {
            var button = CreateDayButton(cell);
            Grid.SetRow(button, index / 7);
            Grid.SetColumn(button, index % 7);
            MonthGrid.Children.Add(button);
            index++;
        }
    }

    /// <summary>
    /// The button is filled from the cell's flags. Days outside the visible month are dimmed to 35%
    /// opacity, and their colours are chosen separately.
    /// </summary>
    private Button CreateDayButton(CalendarDayCell cell)
    {
        var button = new Button
        {
            Content = BuildDayContent(cell),
            Tag = cell.Date,
            Style = (Style)FindResource("CalDayButtonStyle"),
            Background = ResolveDayBackground(cell),
            BorderBrush = ResolveDayBorder(cell),
            Foreground = ResolveDayForeground(cell),
            Opacity = cell.IsInVisibleMonth ? 1.0 : 0.35,
        };
        button.Click += DayButton_Click;
        return button;
    }

    private static UIElement BuildDayContent(CalendarDayCell cell)
    {
        var content = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Top,
        };

        // 日期数字独占一行左对齐 + 今日灯，事件 chip 作为第二行起的子项逐条排列，
        // 避免日期与事件条挤在同一 StackPanel 里视觉重叠。
        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
        };
        if (cell.IsToday)
        {
            // 今日灯：6px 小圆点，与日期数字间隔 5px
            header.Children.Add(new Ellipse
            {
                Width = 6,
                Height = 6,
                Fill = new SolidColorBrush(Color.FromRgb(255, 0, 122)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 5, 0),
            });
        }
        // The day number is bold when the cell is today or selected.
        header.Children.Add(new TextBlock
        {
            Text = cell.DayText,
            FontFamily = PixelType.CnFont,
            FontSize = 14,
            FontWeight = cell.IsToday || cell.IsSelected ? FontWeights.Bold : FontWeights.Normal,
        });
        content.Children.Add(header);

        // 事件 chip 从第二行起逐条排列（左侧 2px 青色竖条），日期数字保持一行独占。
        var titles = cell.EventTitles;
        // Fewer titles than the limit gives one chip each. An empty list gives just the header.
        var visible = Math.Min(MaxChipsPerCell, titles.Count);
        for (var index = 0; index < visible; index++)
        {
            content.Children.Add(BuildEventChip(titles[index]));
        }

        // The count text shows only the titles left out. For example, 4 titles give 2 chips and a
        // count of 2.
        if (titles.Count > MaxChipsPerCell)
        {
            content.Children.Add(new TextBlock
            {
                Text = string.Format(AppL10n.Tr("cal.more_fmt"), titles.Count - MaxChipsPerCell),
                FontFamily = PixelType.CnFont,
                FontSize = 14,
                // muted #A9B2BF — 仅强调/提示态
                Foreground = new SolidColorBrush(Color.FromArgb(148, 0xA9, 0xB2, 0xBF)),
                Margin = new Thickness(2, 0, 0, 0),
            });
        }

        return content;
    }

    /// <summary>日历格子内的单行事件 chip：左侧 2px 青色竖条 + 14px 文本 + 淡青底</summary>
    private static UIElement BuildEventChip(string? rawTitle)
    {
        // Null, empty or whitespace titles are shown as the localized "untitled" text, so a chip
        // never renders blank.
        var title = string.IsNullOrWhiteSpace(rawTitle) ? AppL10n.Tr("cal.untitled") : rawTitle;
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        row.Children.Add(new System.Windows.Shapes.Rectangle
        {
            Width = 2,
            Height = 11,
            RadiusX = 1,
            RadiusY = 1,
            Fill = new SolidColorBrush(Color.FromRgb(0x13, 0xDD, 0xEC)),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 5, 0),
        });
        row.Children.Add(new TextBlock
        {
            Text = title,
            FontFamily = PixelType.CnFont,
            FontSize = 14,
            // txt-1 #F7F8FA · 标题锁 · 居中
            Foreground = new SolidColorBrush(Color.FromRgb(0xF7, 0xF8, 0xFA)),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        });
        // 淡青底约 12%
        return new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(30, 0x13, 0xDD, 0xEC)),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(2, 1, 4, 1),
            Margin = new Thickness(0, 3, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Child = row,
        };
    }

    /// <summary>
    /// 格子底色：非本月 → 透明无边；
    /// 已选 → 淡青底 + 青框；普通 → 深色 glass 底 + 分隔框。
    /// </summary>
    private static Brush ResolveDayBackground(CalendarDayCell cell)
    {
        // Days outside the visible month stay transparent even when selected. That check comes
        // first here and in ResolveDayBorder.
        if (!cell.IsInVisibleMonth)
        {
            return Brushes.Transparent;
        }

        if (cell.IsSelected)
        {
            // 已选格淡青底 #13DDEC
            return new SolidColorBrush(Color.FromArgb(36, 0x13, 0xDD, 0xEC));
        }

        // 普通格 glass 深底 #121720
        return new SolidColorBrush(Color.FromArgb(240, 0x12, 0x17, 0x20));
    }

    private static Brush ResolveDayBorder(CalendarDayCell cell)
    {
        if (!cell.IsInVisibleMonth)
        {
            return Brushes.Transparent;
        }

        if (cell.IsSelected)
        {
            // 已选格青描边
            return new SolidColorBrush(Color.FromArgb(0x8C, 0x13, 0xDD, 0xEC));
        }

        // 普通格 = 同详情/编辑条的分隔描边
        return new SolidColorBrush(Color.FromArgb(0x2E, 0x58, 0x67, 0x84));
    }

    /// <summary>
    /// The checks run in priority order: selected, then today, then outside the month. A selected
    /// day outside the month gets the selected colour, still at 35% button opacity.
    /// </summary>
    private static Brush ResolveDayForeground(CalendarDayCell cell)
    {
        if (cell.IsSelected)
        {
            // 已选数字青 #13DDEC
            return new SolidColorBrush(Color.FromRgb(0x13, 0xDD, 0xEC));
        }
        if (cell.IsToday)
        {
            // txt-1 #F7F8FA
            return new SolidColorBrush(Color.FromRgb(0xF7, 0xF8, 0xFA));
        }
        if (!cell.IsInVisibleMonth)
        {
            // muted #A9B2BF
            return new SolidColorBrush(Color.FromArgb(148, 0xA9, 0xB2, 0xBF));
        }
        // txt-1 #F7F8FA
        return new SolidColorBrush(Color.FromRgb(0xF7, 0xF8, 0xFA));
    }
}
