/*
 * Loads a `CalendarEventEditorViewModel` into the form controls in `Begin`. Recurrence preset,
 * interval and status live in private fields: the toggle-button handlers change them and mirror
 * them back to the buttons. On save, the form is copied back into the view model, checked,
 * persisted through the store, and `Saved` is raised. Until `Begin` has run, save does nothing.
 * Time text is parsed only when the all-day toggle is off.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace PeldeNor.Calendar;

/// <summary>
/// Calendar event editor.
/// Title / location / description / all-day toggle / start & end date+time /
/// recurrence preset and interval / status, wired to
/// <see cref="CalendarEventEditorViewModel.Save"/>.
/// </summary>
public partial class CalendarEventEditorView : UserControl
{
    public event EventHandler? Saved;
    public event EventHandler? Deleted;
    public event EventHandler? Cancelled;

    /// <summary>
    /// Set by `Begin` and null until then. `SaveButton_Click` returns without doing anything while
    /// either field is null.
    /// </summary>
    private CalendarEventEditorViewModel? _vm;
    private CalendarLocalStore? _store;
    /// <summary>
    /// These three fields hold the user's choices between `Begin` and save. Only `TryReadInto`
    /// copies them into the view model.
    /// </summary>
    private string _recurrencePreset = "none";
    private int _recurrenceInterval = 1;
    private string _status = "confirmed";

    public CalendarEventEditorView()
    {
        InitializeComponent();
    }

    public void Begin(CalendarEventEditorViewModel viewModel, CalendarLocalStore store)
    {
        _vm = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        _store = store ?? throw new ArgumentNullException(nameof(store));

        HeaderText.Text = _vm.IsNew ? Localization.AppL10n.Tr("cal.newEvent") : Localization.AppL10n.Tr("cal.editor.edit");
        HeroDateLabel.Text = _vm.StartAt.ToString("yyyy-MM-dd · dddd",
            System.Globalization.CultureInfo.GetCultureInfo("zh-CN"));

        TitleBox.Text = _vm.Title;
        LocationBox.Text = _vm.Location;
        DescriptionBox.Text = _vm.DescriptionText;
        AllDayToggle.IsChecked = _vm.AllDay;
        // The date pickers take only the date part. Times go into text boxes as invariant 24-hour
        // `HH:mm`, the same format `TryParseTime` accepts, so untouched text reads back unchanged.
        StartDatePicker.SelectedDate = _vm.StartAt.Date;
        EndDatePicker.SelectedDate = _vm.EndAt.Date;
        StartTimeBox.Text = _vm.StartAt.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        EndTimeBox.Text = _vm.EndAt.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);

        _recurrencePreset = _vm.RecurrencePreset;
        // Clamped to at least 1, so a view model holding 0 starts the stepper at 1.
        _recurrenceInterval = Math.Max(1, _vm.RecurrenceInterval);
        _status = string.IsNullOrEmpty(_vm.Status) ? "confirmed" : _vm.Status;
        SyncRecurrenceUi();
        SyncStatusUi();

        // Disables the time boxes when the loaded event is all-day.
        ApplyAllDayState();
        ClearError();
    }

    private void SyncStatusUi()
    {
        StatusConfirmed.IsChecked = _status == "confirmed";
        StatusCancelled.IsChecked = _status == "cancelled";
    }

    private void AllDayCheck_Toggled(object sender, RoutedEventArgs e)
    {
        ApplyAllDayState();
    }

    private void ApplyAllDayState()
    {
        var allDay = AllDayToggle.IsChecked == true;
        StartTimeBox.IsEnabled = !allDay;
        EndTimeBox.IsEnabled = !allDay;
    }

    private void RecurOption_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag string becomes the preset as is. A Tag outside the five values in
        // `SyncRecurrenceUi` checks no button but still shows the interval row.
        if (sender is ToggleButton { Tag: string preset })
        {
            _recurrencePreset = preset;
            SyncRecurrenceUi();
        }
    }

    private void IntervalMinus_Click(object sender, RoutedEventArgs e)
    {
        if (_recurrenceInterval > 1)
        {
            _recurrenceInterval--;
            SyncRecurrenceUi();
        }
    }

    private void IntervalPlus_Click(object sender, RoutedEventArgs e)
    {
        // Together with the minus handler, this keeps the stepper between 1 and 30.
        if (_recurrenceInterval < 30)
        {
            _recurrenceInterval++;
            SyncRecurrenceUi();
        }
    }

    private void SyncRecurrenceUi()
    {
        RecurNone.IsChecked = _recurrencePreset == "none";
        RecurDaily.IsChecked = _recurrencePreset == "daily";
        RecurWeekly.IsChecked = _recurrencePreset == "weekly";
        RecurMonthly.IsChecked = _recurrencePreset == "monthly";
        RecurYearly.IsChecked = _recurrencePreset == "yearly";

        // Show the "every N periods" interval row only when recurring.
        IntervalRow.Visibility = _recurrencePreset == "none" ? Visibility.Collapsed : Visibility.Visible;
        // With an interval of 3, the label text begins with "3".
        var n = Math.Max(1, _recurrenceInterval);
        IntervalLabel.Text = $"{n} 个周期";
    }

    private void StatusOption_Click(object sender, RoutedEventArgs e)
    {
        if (sender is ToggleButton { Tag: string status })
        {
            _status = status;
            SyncStatusUi();
        }
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_vm is null || _store is null)
        {
            return;
        }
        // `TryReadInto` writes into the view model before `CanSave` is checked. The time format is
        // therefore validated first, then a non-blank title and end not before start (skipped for
        // all-day). If `CanSave` fails, the view model already holds the edited values.
        if (!TryReadInto(_vm, out var error))
        {
            ShowError(error);
            return;
        }
        if (!_vm.CanSave)
        {
            ShowError("标题不能为空，且结束时间不能早于开始时间。");
            return;
        }
        // `Saved` is raised only after `Save` returns; if `Save` throws, `Saved` is not raised.
        _vm.Save(_store);
        Saved?.Invoke(this, EventArgs.Empty);
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        Cancelled?.Invoke(this, EventArgs.Empty);
    }

    private bool TryReadInto(CalendarEventEditorViewModel viewModel, out string error)
    {
        error = "";
        var allDay = AllDayToggle.IsChecked == true;
        // A cleared picker falls back to the view model's current date.
        var startDate = StartDatePicker.SelectedDate ?? viewModel.StartAt.Date;
        var endDate = EndDatePicker.SelectedDate ?? viewModel.EndAt.Date;

        // All-day events get midnight on both dates, so start can equal end. `CanSave` accepts
        // all-day events without comparing the two.
        TimeOnly startTime = TimeOnly.MinValue, endTime = TimeOnly.MinValue;
        if (!allDay)
        {
            if (!TryParseTime(StartTimeBox.Text, out startTime))
            {
                error = "开始时间格式应为 HH:mm。";
                return false;
            }
            if (!TryParseTime(EndTimeBox.Text, out endTime))
            {
                error = "结束时间格式应为 HH:mm。";
                return false;
            }
        }

        viewModel.Title = TitleBox.Text;
        viewModel.Location = LocationBox.Text;
        viewModel.DescriptionText = DescriptionBox.Text;
        viewModel.AllDay = allDay;
        // A start date with time text 14:30 gives that date at 14:30.
        viewModel.StartAt = startDate.Date.Add(startTime.ToTimeSpan());
        viewModel.EndAt = endDate.Date.Add(endTime.ToTimeSpan());
        viewModel.RecurrencePreset = _recurrencePreset;
        viewModel.RecurrenceInterval = Math.Max(1, _recurrenceInterval);
        viewModel.Status = string.IsNullOrEmpty(_status) ? "confirmed" : _status;
        return true;
    }

    private static bool TryParseTime(string? text, out TimeOnly time)
    {
        // Input is trimmed, then must match `HH:mm` exactly. " 09:05 " passes, while "9:05" and
        // "24:00" fail.
        return TimeOnly.TryParseExact(text?.Trim(), "HH:mm",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None,
            out time);
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Called from `Begin`, so each editing session starts with the error line hidden.
    /// </summary>
    private void ClearError()
    {
        ErrorText.Text = "";
        ErrorText.Visibility = Visibility.Collapsed;
    }
}
