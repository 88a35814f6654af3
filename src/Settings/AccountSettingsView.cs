/*
 * Lets a user sign in, register or reset a password with a phone number, and once signed in shows
 * an account and entitlement summary with refresh, sync and sign-out actions. RefreshState alone
 * decides which panels are visible, reading the phase and data of the shared AccountStateStore and
 * the LoginViewModel's mode; store change events, mode switches and finished actions all end by
 * calling it. Auth submissions go through RunAsync, which locks the auth controls while the view
 * model works, then shows its success or error text. A one-second DispatcherTimer drives the
 * resend countdown for verification codes, which the view model holds.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using PeldeNor.Account;
using PeldeNor.AppLifecycle;
using PeldeNor.Localization;

namespace PeldeNor.Settings;

public partial class AccountSettingsView : UserControl
{
    /// <summary>
    /// Stays null when no coordinator existed at construction; every use checks for that first.
    /// </summary>
    private readonly LoginViewModel _vm;
    private readonly AccountStateStore _accountState;
    /// <summary>
    /// Created on the first countdown and reused after that; null until a countdown is started.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer _countdownTimer;

    public AccountSettingsView()
    {
        InitializeComponent();
        AccountActionsLabel.Text = AppL10n.Tr("settings.account.actions");
        AccountActionsHint.Text = AppL10n.Tr("settings.account.actions.hint");
        RefreshButton.Content = AppL10n.Tr("settings.account.refresh");
        SyncButton.Content = AppL10n.Tr("settings.account.sync");
        SignOutButton.Content = AppL10n.Tr("settings.account.logout");
        SwitchRegisterButton.Content = AppL10n.Tr("auth.btn.register");
        SwitchForgotButton.Content = AppL10n.Tr("auth.btn.forgot");
        SwitchBackLoginButton.Content = "返回登录";
        SendCodeButton.Content = AppL10n.Tr("auth.code.send");
        AuthPhoneLabel.Text = AppL10n.Tr("auth.phone");
        LoginPasswordLabel.Text = AppL10n.Tr("auth.password");
        RegCodeLabel.Text = AppL10n.Tr("auth.windows.codeLabel");
        RegPasswordLabel.Text = AppL10n.Tr("auth.windows.setPasswordLabel");
        // Both fields are set only inside this block, and Loaded and Unloaded are hooked only
        // here, so OnLoaded can use _accountState without a null check.
        var coordinator = AppServices.Coordinator;
        if (coordinator != null)
        {
            _vm = new LoginViewModel(coordinator);
            _accountState = AppServices.EnsureAccountState();
            _accountState.PropertyChanged += OnAccountStateChanged;
            Unloaded += OnUnloaded;
            Loaded += OnLoaded;
        }
        // Runs even without a coordinator, so the auth panel then shows in password-login mode
        // with no store data.
        RefreshState();
    }

    private void UpdateSendCodeButton()
    {
        if (_vm == null) return;
        SendCodeButton.Content = _vm.SendCodeButtonText;
        // Enabled only when no countdown remains and no request is running; for example, 30
        // seconds left keeps it disabled while showing the view model's button text.
        SendCodeButton.IsEnabled = _vm.SendCodeCountdownSec <= 0 && !_vm.IsBusy;
    }

    private void StartCountdownTimerIfNeeded()
    {
        // Refreshes the button first, so it is brought up to date even when no countdown is
        // pending and the method returns early.
        UpdateSendCodeButton();
        if (_vm == null || _vm.SendCodeCountdownSec <= 0) return;
        if (_countdownTimer == null)
            _countdownTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // This method runs after each code request and on each load, so removing before adding
        // keeps a single handler; two handlers would advance the countdown twice per second.
        _countdownTimer.Tick -= OnCountdownTick;
        _countdownTimer.Tick += OnCountdownTick;
        _countdownTimer.Start();
    }

    private void OnCountdownTick(object sender, EventArgs e)
    {
        // The result of TickSendCodeCountdown is taken as the seconds left; at zero or below the
        // timer stops, and the button refresh that follows enables it again.
        if (_vm == null || _vm.TickSendCodeCountdown() <= 0)
            _countdownTimer?.Stop();
        UpdateSendCodeButton();
    }

    private void OnToggleLoginPasswordReveal(object sender, RoutedEventArgs e)
        => TogglePasswordReveal(PasswordBox, PasswordRevealBox, PasswordRevealToggle);

    private void OnToggleRegPasswordReveal(object sender, RoutedEventArgs e)
        => TogglePasswordReveal(RegPasswordBox, RegPasswordRevealBox, RegPasswordRevealToggle);

    /// <summary>
    /// Swaps between the masked and plain box, copying the text across so the newly shown box holds
    /// the current password; the glyph on the toggle changes, and the caret moves to the end of the
    /// revealed text.
    /// </summary>
    private static void TogglePasswordReveal(PasswordBox masked, TextBox revealed, Button toggle)
    {
        if (revealed.Visibility != Visibility.Visible)
        {
            revealed.Text = masked.Password;
            revealed.Visibility = Visibility.Visible;
            masked.Visibility = Visibility.Collapsed;
            toggle.Content = "\uED1A";
            revealed.Focus();
            revealed.CaretIndex = revealed.Text.Length;
        }
        else
        {
            masked.Password = revealed.Text;
            masked.Visibility = Visibility.Visible;
            revealed.Visibility = Visibility.Collapsed;
            toggle.Content = "\uE7B3";
            masked.Focus();
        }
    }

    /// <summary>
    /// Only the visible box has the latest edits, because the hidden one is synced only when the
    /// toggle is used.
    /// </summary>
    private static string EffectivePassword(PasswordBox masked, TextBox revealed)
        => revealed.Visibility == Visibility.Visible ? revealed.Text : masked.Password;

    /// <summary>
    /// Both boxes are cleared so the hidden copy does not keep the password.
    /// </summary>
    private static void ClearPasswordPair(PasswordBox masked, TextBox revealed)
    {
        masked.Clear();
        revealed.Clear();
    }

    private void OnAccountStateChanged(object sender, PropertyChangedEventArgs e)
    {
        // PropertyChanged may arrive off the UI thread; Invoke runs RefreshState on the dispatcher
        // synchronously before returning.
        if (Dispatcher.CheckAccess())
            RefreshState();
        else
            Dispatcher.Invoke(RefreshState);
    }

    /// <summary>Loading again undoes OnUnloaded: the store handler and a running countdown resume.</summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The constructor has already subscribed, so removing first keeps the first load from
        // subscribing a second time.
        _accountState.PropertyChanged -= OnAccountStateChanged;
        _accountState.PropertyChanged += OnAccountStateChanged;
        RefreshState();
        StartCountdownTimerIfNeeded();
    }

    /// <summary>
    /// Also stops a running countdown; the timer is null if no code was ever sent.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_accountState != null)
            _accountState.PropertyChanged -= OnAccountStateChanged;
        _countdownTimer?.Stop();
    }

    private void RefreshState()
    {
        // Example: with Phase Restoring, restoring is true and isSignedIn is false, so the
        // signed-in panel shows a restoring summary. With no store and no view model, both are
        // false and the auth panel shows.
        var restoring = _accountState?.Phase == AccountStorePhase.Restoring;
        // The view model's own signed-in flag counts only outside a restore, as a fallback when
        // the store phase is not SignedIn.
        var isSignedIn = _accountState?.Phase == AccountStorePhase.SignedIn || (!restoring && _vm?.IsSignedIn == true);
        // During a restore the signed-in side is shown rather than the login form.
        SignedInPanel.Visibility = isSignedIn || restoring ? Visibility.Visible : Visibility.Collapsed;
        AuthPanel.Visibility = isSignedIn || restoring ? Visibility.Collapsed : Visibility.Visible;
        var actionsVis = isSignedIn || restoring ? Visibility.Visible : Visibility.Collapsed;
        AccountActionsDivider.Visibility = actionsVis;
        AccountActionsRow.Visibility = actionsVis;

        if (restoring)
        {
            // Shows a restoring summary built from the session's account id and disables all
            // actions; returning skips the normal enablement below.
            RenderSignedInSummary(AccountSettingsSummaryModel.Restoring(AppServices.Coordinator?.Session.AccountIdOrNull), AppL10n.Tr("acct.syncing_data"));
            SetAccountActionsEnabled(false);
            return;
        }

        // Actions stay disabled while the store reports loading.
        SetAccountActionsEnabled(_accountState?.IsLoading != true);

        if (isSignedIn)
        {
            var account = _accountState?.AccountInfo;
            var ent = _accountState?.EntitlementInfo;
            var summary = AccountSettingsSummaryModel.From(
                account,
                ent,
                AppServices.Coordinator?.Session.AccountIdOrNull,
                _accountState?.LastLoadedAt,
                null,
                null);
            RenderSignedInSummary(summary, AppL10n.Tr("acct.syncing_data"));
        }
        else
        {
            var mode = _vm?.CurrentMode ?? LoginViewModel.Mode.PasswordLogin;
            // Register and ForgotPassword both use the code-and-new-password section, so both
            // count as register here; isForgot only changes the password label.
            var isRegister = mode == LoginViewModel.Mode.Register || mode == LoginViewModel.Mode.ForgotPassword;
            var isForgot = mode == LoginViewModel.Mode.ForgotPassword;

            LoginPasswordSection.Visibility = isRegister ? Visibility.Collapsed : Visibility.Visible;
            CodeFlowSection.Visibility = isRegister ? Visibility.Visible : Visibility.Collapsed;
            PrimaryButton.Content = mode switch
            {
                LoginViewModel.Mode.Register => AppL10n.Tr("auth.windows.completeRegister"),
                LoginViewModel.Mode.ForgotPassword => AppL10n.Tr("auth.btn.reset"),
                _ => AppL10n.Tr("auth.btn.login"),
            };
            RegPasswordLabel.Text = isForgot ? AppL10n.Tr("auth.windows.newPasswordLabel") : AppL10n.Tr("auth.windows.setPasswordLabel");
            SwitchRegisterButton.Visibility = isRegister ? Visibility.Collapsed : Visibility.Visible;
            SwitchForgotButton.Visibility = isRegister ? Visibility.Collapsed : Visibility.Visible;
            SwitchBackLoginButton.Visibility = isRegister ? Visibility.Visible : Visibility.Collapsed;
            // The send-code button is refreshed only when its section is visible.
            if (isRegister) UpdateSendCodeButton();
        }
    }

    private void RenderSignedInSummary(
        AccountSettingsSummaryModel summary,
        string syncingDataText)
    {
        var loading = _accountState?.IsLoading == true;
        var restoring = _accountState?.IsRestoringSession == true;
        // The summary decides the layout: with entitlements the full view with badge and metric
        // rows shows, otherwise the hydrating placeholder with a spinner text.
        var canShowData = summary.HasEntitlements;

        if (canShowData)
        {
            HydratingView.Visibility = Visibility.Collapsed;
            SignedInView.Visibility = Visibility.Visible;
            IdentityText.Text = summary.IdentityText;
            EntitlementText.Text = summary.EntitlementText;
            EntitlementBadgeHost.Content = summary.Badge is null
                ? null
                : EntitlementBadgeViewFactory.Create(summary.Badge);
            EntitlementBadgeHost.Visibility = summary.Badge is null
                ? Visibility.Collapsed
                : Visibility.Visible;
            // Rows are rebuilt from scratch on each render; the first row gets no top margin and
            // each later row gets 6.
            QuotaEntriesPanel.Children.Clear();
            for (var i = 0; i < summary.MetricRows.Count; i++)
            {
                var ui = AccountSettingsMetricRowViewFactory.Create(summary.MetricRows[i]);
                if (ui is FrameworkElement fe && i > 0)
                {
                    fe.Margin = new Thickness(0, 6, 0, 0);
                }
                QuotaEntriesPanel.Children.Add(ui);
            }
        }
        else
        {
            SignedInView.Visibility = Visibility.Collapsed;
            HydratingView.Visibility = Visibility.Visible;
            SignedInText.Text = summary.SignedInText;
            SignedInSubtitle.Text = summary.EntitlementText;
            HydratingSpinnerText.Text = syncingDataText;
        }

        // The loading overlay stays hidden while the store restores a session, even if it is also
        // loading.
        LoadingView.Visibility = loading && !restoring
            ? Visibility.Visible
            : Visibility.Collapsed;
        LoadingText.Text = syncingDataText;

        // A null error is treated as empty, which hides the error line.
        var error = _accountState?.LastErrorText ?? "";
        if (error.Length > 0)
        {
            SummaryErrorText.Text = error;
            SummaryErrorText.Visibility = Visibility.Visible;
        }
        else
        {
            SummaryErrorText.Visibility = Visibility.Collapsed;
        }
    }

    private void OnSwitchToLoginClick(object sender, RoutedEventArgs e)
    {
        // Each mode switch clears old messages before re-rendering, so text from one form does not
        // linger on another.
        if (_vm != null) _vm.CurrentMode = LoginViewModel.Mode.PasswordLogin;
        HideError();
        HideStatus();
        RefreshState();
    }

    private void OnSwitchToRegisterClick(object sender, RoutedEventArgs e)
    {
        if (_vm != null) _vm.CurrentMode = LoginViewModel.Mode.Register;
        HideError();
        HideStatus();
        RefreshState();
    }

    private void OnSwitchToForgotClick(object sender, RoutedEventArgs e)
    {
        if (_vm != null) _vm.CurrentMode = LoginViewModel.Mode.ForgotPassword;
        HideError();
        HideStatus();
        RefreshState();
    }

    private async void OnPrimaryClick(object sender, RoutedEventArgs e)
    {
        if (_vm == null) { ShowError("账号服务未就绪"); return; }
        // Form values are copied into the view model just before submitting; the phone is trimmed.
        _vm.Phone = PhoneBox.Text.Trim();

        switch (_vm.CurrentMode)
        {
            case LoginViewModel.Mode.PasswordLogin:
                _vm.Password = EffectivePassword(PasswordBox, PasswordRevealBox);
                // Login and register reload the profile after success; the reset branch passes no
                // reload flag, so the default of false applies.
                await RunAsync(PrimaryButton, () => _vm.SubmitLoginAsync(), () => ClearPasswordPair(PasswordBox, PasswordRevealBox), reloadProfileOnSuccess: true);
                break;

            case LoginViewModel.Mode.Register:
                _vm.Code = CodeBox.Text.Trim();
                _vm.Password = EffectivePassword(RegPasswordBox, RegPasswordRevealBox);
                // The confirm box has no reveal twin, so it is read directly.
                _vm.ConfirmPassword = RegConfirmPasswordBox.Password;
                await RunAsync(PrimaryButton, () => _vm.SubmitRegisterAsync(), () => ClearPasswordPair(RegPasswordBox, RegPasswordRevealBox), reloadProfileOnSuccess: true);
                break;

            case LoginViewModel.Mode.ForgotPassword:
                _vm.Code = CodeBox.Text.Trim();
                _vm.Password = EffectivePassword(RegPasswordBox, RegPasswordRevealBox);
                _vm.ConfirmPassword = RegConfirmPasswordBox.Password;
                await RunAsync(PrimaryButton, () => _vm.SubmitForgotPasswordAsync(), () => ClearPasswordPair(RegPasswordBox, RegPasswordRevealBox));
                break;
        }
    }

    private async void OnSendCodeClick(object sender, RoutedEventArgs e)
    {
        if (_vm == null) { ShowError("账号服务未就绪"); return; }
        _vm.Phone = PhoneBox.Text.Trim();
        // The code request follows the current mode: a reset code for ForgotPassword, otherwise a
        // register code. Nothing needs cleaning up after success.
        await RunAsync(SendCodeButton, () =>
            _vm.CurrentMode == LoginViewModel.Mode.ForgotPassword
                ? _vm.SendForgotPasswordCodeAsync()
                : _vm.SendRegisterCodeAsync(), null);
        // Runs whatever the request's outcome; the timer starts only if the view model now holds a
        // positive countdown.
        StartCountdownTimerIfNeeded();
    }

    private async void OnRefreshClick(object sender, RoutedEventArgs e)
    {
        if (_accountState == null || AppServices.Coordinator == null)
        {
            ShowError("账号服务未就绪");
            return;
        }

        // Actions are disabled during the token refresh and reload, and the finally block
        // re-enables them on success or failure.
        SetAccountActionsEnabled(false);
        RefreshButton.Content = AppL10n.Tr("settings.account.refreshing");
        HideError();
        try
        {
            // The token is refreshed before the profile reload; each call site passes its own
            // reason string to ReloadProfileAsync.
            await AppServices.Coordinator.ForceRefreshTokenAsync().ConfigureAwait(true);
            await _accountState.ReloadProfileAsync("account_settings_refresh").ConfigureAwait(true);
            RefreshState();
        }
        catch
        {
            // Prefers the store's error text and falls back to a fixed message when it is empty.
            ShowError(string.IsNullOrEmpty(_accountState.LastErrorText)
                ? "刷新账号失败"
                : _accountState.LastErrorText);
        }
        finally
        {
            RefreshButton.Content = AppL10n.Tr("settings.account.refresh");
            SetAccountActionsEnabled(true);
        }
    }

    private async void OnSyncClick(object sender, RoutedEventArgs e)
    {
        if (_accountState == null)
        {
            ShowError("账号服务未就绪");
            return;
        }

        SetAccountActionsEnabled(false);
        SyncButton.Content = AppL10n.Tr("settings.account.syncing");
        HideError();
        try
        {
            // Unlike refresh, sync only reloads the profile, so it needs the store but no
            // coordinator.
            await _accountState.ReloadProfileAsync("account_settings_manual").ConfigureAwait(true);
            RefreshState();
        }
        catch
        {
            ShowError(string.IsNullOrEmpty(_accountState.LastErrorText)
                ? "同步权益失败"
                : _accountState.LastErrorText);
        }
        finally
        {
            SyncButton.Content = AppL10n.Tr("settings.account.sync");
            SetAccountActionsEnabled(true);
        }
    }

    private void SetAccountActionsEnabled(bool enabled)
    {
        RefreshButton.IsEnabled = enabled;
        SyncButton.IsEnabled = enabled;
        SignOutButton.IsEnabled = enabled;
    }

    private void OnSignOutClick(object sender, RoutedEventArgs e)
    {
        // Signs out through AppServices.AccountState, and resets the mode so the auth panel
        // reopens on the login form.
        AppServices.AccountState?.SignOut();
        if (_vm != null) _vm.CurrentMode = LoginViewModel.Mode.PasswordLogin;
        RefreshState();
    }

    /// <summary>成功后由调用方提供的清理回调——因为每个分支清理的控件对不一样。</summary>
    private async System.Threading.Tasks.Task RunAsync(
        Button button,
        Func<System.Threading.Tasks.Task<bool>> action,
        Action onSuccess,
        bool reloadProfileOnSuccess = false)
    {
        // While the action runs, the clicked button, the mode switches and all inputs are
        // disabled; the finally block restores them on every outcome.
        button.IsEnabled = false;
        SetAuthModeButtonsEnabled(false);
        SetAuthInputsEnabled(false);
        HideError();
        HideStatus();
        try
        {
            var ok = await action().ConfigureAwait(true);
            if (ok)
            {
                // The success callback clears the password boxes before the profile reload and
                // re-render.
                onSuccess?.Invoke();
                if (reloadProfileOnSuccess && AppServices.AccountState != null)
                {
                    try
                    {
                        await AppServices.AccountState.ReloadProfileAsync("account_settings_success").ConfigureAwait(true);
                    }
                    catch
                    {
                        // a failed profile load does not block the success status
                    }
                }
                // Re-rendering comes before the status text, so the message shows after the panels
                // have switched.
                RefreshState();
                if (!string.IsNullOrEmpty(_vm?.SuccessText)) ShowStatus(_vm.SuccessText);
            }
            else
            {
                RefreshState();
                // Uses the view model's error text and falls back to a fixed message when it is
                // empty.
                ShowError(string.IsNullOrEmpty(_vm?.ErrorText) ? "操作失败" : _vm.ErrorText);
            }
        }
        finally
        {
            button.IsEnabled = true;
            SetAuthModeButtonsEnabled(true);
            SetAuthInputsEnabled(true);
        }
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
    private void HideError() => ErrorText.Visibility = Visibility.Collapsed;

    private void ShowStatus(string message)
    {
        StatusText.Text = message;
        StatusText.Visibility = Visibility.Visible;
    }
    private void HideStatus() => StatusText.Visibility = Visibility.Collapsed;

    private void SetAuthModeButtonsEnabled(bool enabled)
    {
        SwitchRegisterButton.IsEnabled = enabled;
        SwitchForgotButton.IsEnabled = enabled;
        SwitchBackLoginButton.IsEnabled = enabled;
    }

    /// <summary>
    /// Both the masked and the reveal boxes are switched, whichever one is visible.
    /// </summary>
    private void SetAuthInputsEnabled(bool enabled)
    {
        PhoneBox.IsEnabled = enabled;
        PasswordBox.IsEnabled = enabled;
        PasswordRevealBox.IsEnabled = enabled;
        PasswordRevealToggle.IsEnabled = enabled;
        CodeBox.IsEnabled = enabled;
        RegPasswordBox.IsEnabled = enabled;
        RegPasswordRevealBox.IsEnabled = enabled;
        RegPasswordRevealToggle.IsEnabled = enabled;
        RegConfirmPasswordBox.IsEnabled = enabled;
    }
}
