/*
 * Fills a read-only detail panel for one calendar event record and reports button clicks to its
 * host. Show stores the record and writes the hero date and title, the start, end and duration
 * texts, the attribute rows and the description. Call it before the panel is displayed and again
 * for each new record. The edit, delete and close buttons only raise events; the host decides what
 * to do and can read the current record through Record. Dates come from the record's ISO strings,
 * and any that cannot be parsed become placeholders instead of errors.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PeldeNor.Localization;
using PeldeNor.Shared;

namespace PeldeNor.Calendar;

public partial class CalendarEventDetailView : UserControl
{
    private static readonly CultureInfo ZhCn = CultureInfo.GetCultureInfo("zh-CN");
    private AccountCalendarEventRecord? _record;

    public CalendarEventDetailView()
    {
        InitializeComponent();
    }

    public event EventHandler? EditRequested;
    public event EventHandler? DeleteRequested;
    public event EventHandler? Closed;

    public AccountCalendarEventRecord? Record => _record;

    public void Show(AccountCalendarEventRecord record)
    {
        // A null record throws before any field or text changes, so the previous display stays
        // intact.
        _record = record ?? throw new ArgumentNullException(nameof(record));

        HeroDateLabel.Text = HeroDateText(record);
        // The title is trimmed; a blank or null title falls back to the localized untitled text.
        HeroTitle.Text = NilIfBlank(record.Title) ?? AppL10n.Tr("cal.untitled");

        StartTimeText.Text = StartText(record);
        EndTimeText.Text = EndText(record);
        DurationText.Text = Duration(record);

        BuildAttrRows(record);

        var descriptionText = NilIfBlank(record.DescriptionText);
        if (descriptionText is null)
        {
            DescriptionText.Text = "暂无说明";
            // FindResource throws if the key is found neither in this control's resources nor in
            // any above it, so every brush key used in this class must be defined there.
            DescriptionText.Foreground = (Brush)FindResource("DetailMutedBrush");
        }
        else
        {
            DescriptionText.Text = descriptionText;
            DescriptionText.Foreground = (Brush)FindResource("DetailTextSecondaryBrush");
        }
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        Closed?.Invoke(this, EventArgs.Empty);
    }

    private void EditButton_Click(object? sender, RoutedEventArgs e)
    {
        EditRequested?.Invoke(this, EventArgs.Empty);
    }

    private void DeleteButton_Click(object? sender, RoutedEventArgs e)
    {
        DeleteRequested?.Invoke(this, EventArgs.Empty);
    }

    // MARK: - Attr rows

    private void BuildAttrRows(AccountCalendarEventRecord record)
    {
        // Cleared first so that calling Show again replaces the rows instead of adding to them.
        AttrList.Children.Clear();

        var rows = new List<(string Label, string Value, Brush Color)>();

        var placeText = NilIfBlank(record.Location);
        rows.Add((
            Label: "地点",
            Value: placeText ?? "未设置",
            Color: placeText is not null
                ? (Brush)FindResource("DetailTextPrimaryBrush")
                : (Brush)FindResource("DetailMutedBrush")));

        // When the helper returns null, a fixed fallback literal is used. The colour test below
        // compares against that same literal, so a helper result equal to it is also shown muted.
        var repeatText = CalendarRecurringRuleHelper.LocalizedText(
            record.RruleText, record.RecurrenceRule, record.RecordKind) ?? "不重复";
        rows.Add((
            Label: "重复",
            Value: repeatText,
            Color: repeatText != "不重复"
                ? (Brush)FindResource("DetailTextPrimaryBrush")
                : (Brush)FindResource("DetailMutedBrush")));

        var (statusText, statusColor) = StatusAttr(record);
        rows.Add((Label: "状态", Value: statusText, Color: statusColor));

        rows.Add((
            Label: "来源",
            Value: FriendlySource(record),
            Color: (Brush)FindResource("DetailTextPrimaryBrush")));

        // The created row appears only when the timestamp parses; no placeholder row is added.
        var created = FormattedLocal(record.CreatedAtIso);
        if (created is not null)
            rows.Add((
                Label: "创建",
                Value: created,
                Color: (Brush)FindResource("DetailTextSecondaryBrush")));

        // Compared as strings: identical text skips the updated row, while the same instant
        // written in a different form still shows it.
        if (record.UpdatedAtIso != record.CreatedAtIso)
        {
            var updated = FormattedLocal(record.UpdatedAtIso);
            if (updated is not null)
                rows.Add((
                    Label: "更新",
                    Value: updated,
                    Color: (Brush)FindResource("DetailTextSecondaryBrush")));
        }

        for (var i = 0; i < rows.Count; i++)
        {
            var (label, value, color) = rows[i];
            // Only the last row is built without a divider line.
            var isLast = i == rows.Count - 1;
            AttrList.Children.Add(BuildAttrRow(label, value, color, isLast));
        }
    }

    private FrameworkElement BuildAttrRow(string label, string value, Brush valueColor, bool isLast)
    {
        var grid = new Grid();
        // Three columns: a fixed 48-unit label, a 16-unit gap, and the value taking the remaining
        // width, where it wraps.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var labelTb = new TextBlock
        {
            Text = label,
            FontFamily = PixelType.CnFont,
            FontSize = 12,
            Foreground = (Brush)FindResource("DetailMutedBrush"),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 0, 0),
        };
        Grid.SetColumn(labelTb, 0);

        var valueTb = new TextBlock
        {
            Text = value,
            FontFamily = PixelType.CnFont,
            FontSize = 14,
            Foreground = valueColor,
            TextWrapping = TextWrapping.Wrap,
        };
        Grid.SetColumn(valueTb, 2);

        grid.Children.Add(labelTb);
        grid.Children.Add(valueTb);

        // Wrap in a vertical padded panel for the divider effect
        var panel = new StackPanel { Margin = new Thickness(0) };
        var inner = new Border
        {
            Padding = new Thickness(0, 11, 0, 11),
            Child = grid,
        };
        panel.Children.Add(inner);

        // A 1-unit rectangle below the padded row separates it from the next row.
        if (!isLast)
        {
            var divider = new System.Windows.Shapes.Rectangle
            {
                Height = 1,
                Fill = (Brush)FindResource("DetailBorderSoftBrush"),
            };
            panel.Children.Add(divider);
        }

        return panel;
    }

    private (string, Brush) StatusAttr(AccountCalendarEventRecord record)
    {
        // Only the two exact lowercase values get their own text and brush; any other status,
        // including null or a different casing, takes the default case with the green brush.
        return record.Status switch
        {
            "cancelled" => ("已取消", (Brush)FindResource("DetailBrandRedBrush")),
            "tentative" => ("待定", (Brush)FindResource("DetailBrandAmberBrush")),
            _ => ("已确认", (Brush)FindResource("DetailBrandGreenBrush")),
        };
    }

    // MARK: - Formatters

    private static string FriendlySource(AccountCalendarEventRecord record)
    {
        // A missing SourceIdentity or a blank label gets the same default text as a matching local
        // label.
        var source = NilIfBlank(record.SourceIdentity?.SourceLabel);
        if (source is null)
            return "回声";

        // Order matters: a label containing both icloud and apple maps to iCloud, and any lormetro
        // match wins over all others.
        var key = source.ToLowerInvariant();
        if (key.Contains("lormetro") || key.Contains("quick_echo") || key.Contains("quick echo"))
            return "回声";
        if (key.Contains("feishu") || key.Contains("lark"))
            return "飞书";
        if (key.Contains("icloud"))
            return "iCloud";
        if (key.Contains("apple"))
            return "Apple";
        if (key.Contains("google"))
            return "Google";
        if (key.Contains("outlook"))
            return "Outlook";
        if (key.Contains("caldav"))
            return "CalDAV";
        // No known name matched, so the trimmed label is shown with its original casing.
        return source;
    }

    private static string HeroDateText(AccountCalendarEventRecord record)
    {
        if (!TryParseIso(record.StartAtIso, out var date))
            return AppL10n.Tr("cal.timeUnknown");

        // Uses the zh-CN locale for the day name.
        return date.ToString("M 月 d 日 · dddd", ZhCn);
    }

    private static string StartText(AccountCalendarEventRecord record)
    {
        if (!TryParseIso(record.StartAtIso, out var date))
            return "--:--";
        // Parsing comes first, so an all-day record with an unreadable start still shows the
        // placeholder instead of the all-day text.
        return record.AllDay
            ? AppL10n.Tr("cal.allDay")
            : date.ToString("HH:mm", CultureInfo.InvariantCulture);
    }

    private static string EndText(AccountCalendarEventRecord record)
    {
        if (!TryParseIso(record.EndAtIso, out var date))
            return "--:--";
        // As with the start, an all-day record with an unreadable end shows the placeholder.
        return record.AllDay
            ? AppL10n.Tr("cal.allDay")
            : date.ToString("HH:mm", CultureInfo.InvariantCulture);
    }

    private static string Duration(AccountCalendarEventRecord record)
    {
        // All-day is checked before parsing, so all-day records never reach the placeholder.
        if (record.AllDay)
            return AppL10n.Tr("cal.allDay");
        if (!TryParseIso(record.StartAtIso, out var start) ||
            !TryParseIso(record.EndAtIso, out var end))
            return "——";
        // The result is truncated to whole minutes and clamped at zero. For example, 45 uses the
        // minutes form, 120 gives 2 hours and 90 gives 1 hour 30 minutes. 1500 gives 1 day, with
        // the remainder dropped, and 0 takes the hours form as 0 hours.
        var minutes = Math.Max((int)(end - start).TotalMinutes, 0);
        if (minutes >= 1440)
            return $"{minutes / 1440} 天";
        if (minutes % 60 == 0)
            return $"{minutes / 60} 小时";
        if (minutes > 60)
            return $"{minutes / 60} 小时 {minutes % 60} 分";
        return $"{minutes} 分钟";
    }

    private static string? FormattedLocal(string iso)
    {
        if (!TryParseIso(iso, out var date))
            return null;
        // The same clock time as the hero and start/end texts, shown with the date in a
        // culture-independent numeric layout.
        return date.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
    }

    private static bool TryParseIso(string iso, out DateTime value)
    {
        if (DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out var dto))
        {
            // DateTime keeps the clock time as written in the string's offset; it is not converted
            // to the machine's time zone.
            value = dto.DateTime;
            return true;
        }

        value = default;
        return false;
    }

    private static string? NilIfBlank(string? text)
    {
        var trimmed = text?.Trim();
        // Returns the trimmed text, so callers display it without surrounding spaces.
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }
}
