/*
 * Runs the Quick Echo floating panel: each show presents a slot grid, starts a voice capture
 * session, and runs the chosen slot through QuickEchoService using either the typed text or the
 * voice transcript. Two counters keep stale async work out. _turnGeneration invalidates an
 * in-flight slot turn and its streaming callbacks, and _voiceEpoch invalidates callbacks from an
 * earlier capture session. Every view-model property change re-renders the grid, loading, result,
 * clipboard and countdown parts, while a blocked overlay for login or quota replaces the grid. The
 * hotkey and globe-key entry points act on the current state, and in the result state they either
 * type the pending shortcut text into the foreground window or dismiss the panel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using PeldeNor.Account;
using PeldeNor.AppLifecycle;
using PeldeNor.Calendar;
using PeldeNor.Home;
using PeldeNor.Localization;
using PeldeNor.Network;
using PeldeNor.Notes;
using PeldeNor.Shared;
using PeldeNor.TextInsert;
using PeldeNor.Util;

namespace PeldeNor.QuickEcho;

public partial class QuickEchoPanelView : UserControl
{
    /// <summary>
    /// Executes slots; every turn in ExecuteSlotAsync goes through its ExecuteAsync.
    /// </summary>
    private readonly QuickEchoService _service;
    /// <summary>
    /// Used only for background template and bundle sync when the panel opens; it is null when the
    /// panel is built from a service alone, and then no sync runs.
    /// </summary>
    private readonly ApiClient? _backgroundSyncApiClient;
    private readonly QuickEchoPanelViewModel _vm;
    /// <summary>
    /// Non-null while the blocked overlay is up; while it is set, Render hides the slot grid, globe
    /// presses are swallowed, and the overlay buttons read their actions from it.
    /// </summary>
    private QuickEchoBlockedSurfaceModel? _blockedSurfaceModel;
    /// <summary>
    /// Cancellation source of the current turn; it is replaced in ExecuteSlotAsync and cancelled on
    /// show, on dismiss and on the loading soft timeout.
    /// </summary>
    private CancellationTokenSource? _turnCts;
    /// <summary>
    /// Each turn captures this value, and every continuation and streaming callback compares
    /// against it. For example, a turn starts at 5, dismissing bumps the counter to 6, and the
    /// result that arrives later fails 5 != 6 and is never shown.
    /// </summary>
    private int _turnGeneration;
    /// <summary>
    /// Set only for a generic slot failure and read by Render to show the settings button; Render
    /// clears it whenever the state is not Result.
    /// </summary>
    private bool _resultSettingsFixable;
    /// <summary>
    /// Text from the last result to type into the user's window on the next hotkey or globe press;
    /// when it is null or empty, those presses dismiss the panel instead.
    /// </summary>
    private string? _pendingShortcutInsertText;

    // 语音会话状态：
    //   Starting —— 采集会话正在起
    //   Active   —— 采集活跃
    // epoch 把 stop 与下一次 start 的异步接力隔开，防止旧会话的收尾打到
    // 新会话上。
    private enum VoiceState { None, Starting, Active }
    private VoiceState _voiceState = VoiceState.None;
    /// <summary>
    /// Incremented on each OnPanelShown; the capture start and its final-transcript callback both
    /// carry the epoch they were started with.
    /// </summary>
    private int _voiceEpoch;
    /// <summary>
    /// Handle returned by TryBeginAsync, later passed to End or Cancel; it is null when no capture
    /// is running.
    /// </summary>
    private string? _voiceCaptureRoot;
    /// <summary>
    /// Slot the user chose before a transcript arrived; OnVoiceFinal consumes it, or
    /// StartVoiceCaptureAsync clears it when capture fails to start.
    /// </summary>
    private QuickEchoSlotId? _pendingVoiceSlot;
    /// <summary>
    /// Last final transcript of this session, kept so that a slot clicked afterwards can run at
    /// once.
    /// </summary>
    private string? _voiceTranscript;
    /// <summary>
    /// Blinks BrandCursor, running only while the control is loaded.
    /// </summary>
    private readonly DispatcherTimer _cursorBlinkTimer;

    /// <summary>
    /// Builds the default service and API client, so background sync is enabled for this panel.
    /// </summary>
    public QuickEchoPanelView()
        : this(CreateDefault())
    { }

    public QuickEchoPanelView(QuickEchoService service)
        : this((service, null))
    { }

    /// <summary>
    /// Both public constructors funnel into this one through a tuple, because CreateDefault must
    /// produce the service and its API client in a single call.
    /// </summary>
    private QuickEchoPanelView((QuickEchoService service, ApiClient? backgroundSyncApiClient) deps)
    {
        _service = deps.service;
        _backgroundSyncApiClient = deps.backgroundSyncApiClient;
        // The view model gets a callback that runs actions synchronously on this control's
        // dispatcher.
        _vm = new QuickEchoPanelViewModel(null, action => Dispatcher.Invoke(action));
        // Every property change triggers a full Render; no partial updates are made.
        _vm.PropertyChanged += (_, _) => Render();
        _vm.AutoHideElapsed += () => DismissPanel("auto_hide");
        _vm.LoadingTimedOut += () =>
        {
            // 总耗时软超时：作废在途 turn（generation 失配后
            // ExecuteSlotAsync 吞掉它的收尾）。
            _turnCts?.Cancel();
            _turnGeneration++;
        };
        InitializeComponent();
        // The trailing full-width period is trimmed from the translated hint shown next to the
        // clipboard lock chip.
        PremiumClipboardHintText.Text = PeldeNor.Localization.AppL10n.Tr("qec.premium_clipboard").TrimEnd('。');
        BlockedTitleText.Text = PeldeNor.Localization.AppL10n.Tr("qec.windows.blockedTitle");
        LoadingTitleText.Text = PeldeNor.Localization.AppL10n.Tr("qec.windows.loadingTitle");
        AiDisclaimerText.Text = PeldeNor.Localization.AppL10n.Tr("qec.windows.aiDisclaimer");
        BuildSlotGrid();
        _cursorBlinkTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(0.55) };
        // Each 0.55 s tick flips the opacity between 0 and 1, so one full blink takes 1.1 s.
        _cursorBlinkTimer.Tick += (_, _) => BrandCursor.Opacity = BrandCursor.Opacity > 0 ? 0 : 1;
        Loaded += (_, _) => _cursorBlinkTimer.Start();
        Unloaded += (_, _) => _cursorBlinkTimer.Stop();
    }

    // 浮层已显示时再按热键
    public void OnHotkeyReopen()
    {
        // Selection toggles clipboard attachment, Loading only reports progress, Result inserts or
        // closes, and any other state is treated as a fresh show.
        switch (_vm.StateKind)
        {
            case QuickEchoPanelStateKind.Selection:
                // Non-members get the premium hint, and the attachment setting is left unchanged.
                if (!_vm.IsPremiumMember)
                {
                    StatusText.Text = AppL10n.Tr("qec.premium_clipboard");
                    Logger.Info("win_quick_echo_clipboard_attach_toggle_blocked reason=not_premium");
                    break;
                }
                _vm.ToggleClipboardAttachment();
                if (_vm.ClipboardAttachmentEnabled)
                {
                    // The clipboard is read again here to report what would be attached; an empty
                    // clipboard gets its own message.
                    var attachment = QuickEchoClipboardAttachment.ReadCurrent();
                    StatusText.Text = attachment.HasUsableContent ? string.Format(AppL10n.Tr("qec.clipboard_on_fmt"), attachment.Summary) : AppL10n.Tr("qec.clipboard_on_empty");
                }
                else
                {
                    StatusText.Text = AppL10n.Tr("qec.clipboard_off");
                }
                break;
            case QuickEchoPanelStateKind.Loading:
                // A press during loading does not cancel the turn; it only updates the status
                // line.
                StatusText.Text = AppL10n.Tr("qec.processing_short");
                break;
            case QuickEchoPanelStateKind.Result:
                // 最终结果停着的时候再按热键：有待上屏文本就直接上屏，否则关闭浮层。
                if (!string.IsNullOrEmpty(_pendingShortcutInsertText))
                {
                    _ = InsertShortcutTextAndCloseAsync(_pendingShortcutInsertText!);
                }
                else
                {
                    DismissPanel("hotkey_result_close");
                }
                break;
            default:
                // Any other state restarts the panel the way a fresh show does, including a new
                // voice session.
                OnPanelShown();
                break;
        }
    }

    public void OnRestoredFromMinimized()
    {
        // Restoring the window mid-turn keeps the running turn; otherwise the panel resets fully.
        if (_vm.StateKind == QuickEchoPanelStateKind.Loading)
        {
            StatusText.Text = "Quick Echo 正在处理中。";
        }
        else
        {
            OnPanelShown();
        }
    }

    public void OnPanelShown()
    {
        // Cancels and invalidates any earlier turn before the grid is presented again.
        _turnCts?.Cancel();
        _turnGeneration++;
        // The user counts as premium only when the trimmed plan type equals "premium", ignoring
        // case; missing account state or entitlement info counts as not premium.
        var isPremium = string.Equals(
            AppServices.AccountState?.EntitlementInfo?.PlanType?.Trim(), "premium", StringComparison.OrdinalIgnoreCase);
        _vm.Present(QuickEchoSlotDefinition.NineGrid, isPremium, "Alt+Space");
        // State is set to Starting before capture is launched, so the check in
        // StartVoiceCaptureAsync sees this session; the new epoch makes callbacks from older
        // sessions drop out.
        _voiceState = VoiceState.Starting;
        _pendingVoiceSlot = null;
        _voiceTranscript = null;
        _voiceCaptureRoot = null;
        // Clears a leftover max-duration flag so that it cannot make OnVoiceFinal run the default
        // slot for this new session.
        QuickEchoCaptureHooks.MaxDurationStopPending = false;
        var epoch = ++_voiceEpoch;
        // Not awaited, so the grid is usable while capture is still starting.
        _ = StartVoiceCaptureAsync(epoch);
        // 浮层打开时后台刷新模板
        if (_backgroundSyncApiClient is { } api)
        {
            // Template sync runs on the thread pool and the bundle refresh runs in the background;
            // neither blocks the show.
            _ = Task.Run(() => PromptBundleStore.Shared.CheckAndSyncAsync(api, new ConsumerDevice().Id, "quick_echo_panel_open"));
            QuickEchoRuntimeBundleStore.Shared.EnsureFreshInBackground(api, "quick_echo_panel_open");
        }
    }

    private async Task StartVoiceCaptureAsync(int epoch)
    {
        string? root;
        try
        {
            // The final-transcript callback is marshalled to the UI thread and carries this
            // session's epoch.
            root = await QuickEchoCaptureHooks.TryBeginAsync(text => Dispatcher.Invoke(() => OnVoiceFinal(epoch, text)));
        }
        catch (Exception ex)
        {
            Logger.Warn("quick_echo_voice_begin_failed err=" + ex.Message);
            // A thrown start is handled like a null handle: the session falls back to text-only.
            root = null;
        }

        // The session is stale if the panel was shown again (epoch moved) or dismissed (state
        // reset to None) while starting. A handle obtained late is cancelled, not ended.
        if (epoch != _voiceEpoch || _voiceState != VoiceState.Starting)
        {
            // 用户在会话起稳前就收了浮层：善后掉刚起的采集
            if (root != null)
            {
                QuickEchoCaptureHooks.Cancel(root);
            }
            return;
        }

        // Without capture, a slot already picked would wait forever on the loading screen for a
        // transcript, so the grid is presented again.
        if (root == null)
        {
            _voiceState = VoiceState.None;
            if (_pendingVoiceSlot.HasValue)
            {
                // 采集起不来：回到选择态
                _pendingVoiceSlot = null;
                _vm.Present(QuickEchoSlotDefinition.NineGrid, _vm.IsPremiumMember, "Alt+Space");
            }
            return;
        }

        _voiceState = VoiceState.Active;
        _voiceCaptureRoot = root;
        StatusText.Text = "";
        // A slot picked while Starting could not stop capture in HandleVoiceSlotSelection, so the
        // stop is issued here once the session is Active.
        if (_pendingVoiceSlot.HasValue)
        {
            // 用户在会话起稳前就点了模板：直接收尾现有缓冲
            QuickEchoCaptureHooks.StopForSlot();
        }
    }

    // 语音最终结果到手：有待执行模板就执行；无待执行模板且达到最长时长则跑默认槽；
    // 空文本且无待执行模板则提示没听到。
    private void OnVoiceFinal(int epoch, string text)
    {
        // Results from an earlier panel show are logged and ignored.
        if (epoch != _voiceEpoch)
        {
            Logger.Info($"quick_echo_voice_final_stale_epoch dropped epoch={epoch} current={_voiceEpoch}");
            return;
        }
        // The session was already ended, for example by dismiss or by a finished voice turn.
        if (_voiceState == VoiceState.None)
        {
            return;
        }

        // Stored before the empty check, so a slot clicked later can reuse it; the empty path
        // clears it through ResetVoiceState.
        _voiceTranscript = text;
        if (string.IsNullOrWhiteSpace(text))
        {
            // A pending slot still runs with a null transcript and empty text, and the service
            // decides what that yields.
            if (_pendingVoiceSlot is { } pendingSlot)
            {
                _pendingVoiceSlot = null;
                _ = ExecuteSlotAsync(pendingSlot, null, "", voiceTurn: true);
                return;
            }
            // Without a pending slot, empty audio ends the session and shows a failure that does
            // not auto-hide.
            if (_voiceCaptureRoot != null)
            {
                QuickEchoCaptureHooks.End(_voiceCaptureRoot);
            }
            ResetVoiceState();
            _vm.ShowResult(AppL10n.Tr("qec.no_audio_retry"), failure: true, autoHideSeconds: null);
            return;
        }

        if (_pendingVoiceSlot is { } slotId)
        {
            _pendingVoiceSlot = null;
            _ = ExecuteSlotAsync(slotId, text, "", voiceTurn: true);
            return;
        }

        // Without a pending slot, a transcript only runs when capture was stopped by the maximum
        // duration, and then it goes to EchoGeneral; otherwise it waits for the user to pick a
        // slot.
        if (QuickEchoCaptureHooks.MaxDurationStopPending)
        {
            QuickEchoCaptureHooks.MaxDurationStopPending = false;
            _ = ExecuteSlotAsync(QuickEchoSlotId.EchoGeneral, text, "", voiceTurn: true);
        }
    }

    /// <summary>
    /// Does not touch _voiceEpoch, so callbacks of this session are only rejected by state None,
    /// not by epoch.
    /// </summary>
    private void ResetVoiceState()
    {
        _voiceState = VoiceState.None;
        _pendingVoiceSlot = null;
        _voiceTranscript = null;
        _voiceCaptureRoot = null;
    }

    private static (QuickEchoService service, ApiClient? backgroundSyncApiClient) CreateDefault()
    {
        // The base URL can be overridden by an environment variable; the token provider reads the
        // session's current access token on each call, and the refresh delegate forces a token
        // refresh.
        var coordinator = AppServices.EnsureCoordinator();
        var baseUrl = Environment.GetEnvironmentVariable("LORMETRO_API_BASE_URL") ?? "https://api.voiceassist.example";
        var apiClient = new ApiClient(
            AppServices.SharedHttp,
            baseUrl,
            () => coordinator.Session.AccessTokenOrNull,
            ct => coordinator.ForceRefreshTokenAsync(ct));
        // The gate and quota checks resolve account state lazily, each time the service invokes
        // them.
        var service = new QuickEchoService(
            apiClient,
            null,
            AppServices.SharedNotesViewModel(),
            new CalendarViewModel(coordinator.CalendarStore),
            () => AppServices.EnsureAccountState().GateProtectedAction(DesktopProtectedActionKind.QuickEcho),
            ct => AppServices.EnsureAccountState().PreflightQuotaAsync("quick_echo_panel", null, null, ct));
        return (service, apiClient);
    }

    private void BuildSlotGrid()
    {
        // Clearing first keeps a rebuild from duplicating buttons; each button's Tag carries the
        // slot id read back in SlotButton_Click.
        SlotGrid.Children.Clear();
        foreach (var slot in QuickEchoSlotDefinition.NineGrid)
        {
            var button = new Button
            {
                Content = slot.Label,
                Tag = slot.Id,
                Style = slot.Accent ? DesktopSurfaceButtonStyles.GridSlotPrimary : DesktopSurfaceButtonStyles.GridSlotSecondary,
                Margin = new Thickness(4, 3, 4, 3),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            button.Click += SlotButton_Click;
            SlotGrid.Children.Add(button);
        }
    }

    private async void SlotButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: QuickEchoSlotId slotId })
        {
            return;
        }
        // While a voice session is Starting or Active, a click runs against the transcript and any
        // typed text is ignored.
        if (_voiceState != VoiceState.None)
        {
            HandleVoiceSlotSelection(slotId);
            return;
        }
        // The input is trimmed, so whitespace-only text is rejected with a status message.
        var text = InputBox.Text?.Trim();
        if (string.IsNullOrEmpty(text))
        {
            StatusText.Text = AppL10n.Tr("qec.windows.inputRequired");
            // The blocked overlay is removed even when input is missing, so the user sees the grid
            // and the hint.
            HideBlockedSurface();
            return;
        }
        HideBlockedSurface();
        await ExecuteSlotAsync(slotId, null, text!);
    }

    // 用户在语音会话期间选模板：
    // - 转写已到 → 直接执行
    // - 转写未到 → 记 pending、显示加载屏并收尾采集，转写到达由 OnVoiceFinal 接手
    private void HandleVoiceSlotSelection(QuickEchoSlotId slotId)
    {
        HideBlockedSurface();
        // Looked up only for the loading subtitle.
        var slot = QuickEchoSlotDefinition.SlotFor(slotId);
        var captured = _voiceTranscript;
        if (!string.IsNullOrEmpty(captured))
        {
            _ = ExecuteSlotAsync(slotId, captured!, "", voiceTurn: true);
            return;
        }
        _pendingVoiceSlot = slotId;
        _vm.ShowLoading(slot);
        StatusText.Text = "";
        // Capture is stopped only when Active; a Starting session is stopped by
        // StartVoiceCaptureAsync once it comes up, because the pending slot is already recorded.
        if (_voiceState == VoiceState.Active)
        {
            QuickEchoCaptureHooks.StopForSlot();
        }
    }

    // 浮层可见时的地球键切换入口。返回 true = 本次按键已处理（吞键）。
    public bool TryHandleGlobeToggle()
    {
        // While a login or quota overlay is up, every globe press is swallowed regardless of
        // state.
        if (_blockedSurfaceModel != null)
        {
            Logger.Info("quick_echo_globe_toggle_swallowed_blocked_surface");
            return true;
        }
        switch (_vm.StateKind)
        {
            case QuickEchoPanelStateKind.Selection:
                if (_voiceState != VoiceState.None)
                {
                    // 语音态：执行默认槽
                    Logger.Info("quick_echo_voice_default_slot_via_globe_toggle");
                    // EchoGeneral is the default; the same transcript rules as a clicked slot
                    // apply.
                    HandleVoiceSlotSelection(QuickEchoSlotId.EchoGeneral);
                    return true;
                }
                // 文本态：只吞掉按键
                Logger.Info("quick_echo_text_mode_globe_toggle_swallowed");
                return true;
            case QuickEchoPanelStateKind.Loading:
                // Loading swallows the key without cancelling.
                StatusText.Text = AppL10n.Tr("qec.processing_short");
                return true;
            case QuickEchoPanelStateKind.Result:
                if (!string.IsNullOrEmpty(_pendingShortcutInsertText))
                {
                    _ = InsertShortcutTextAndCloseAsync(_pendingShortcutInsertText!);
                }
                else
                {
                    DismissPanel("globe_toggle_result_close");
                }
                return true;
            default:
                // Returning false leaves the key to the caller in any state not handled above.
                return false;
        }
    }

    // voiceTurn=true：本次执行来自一轮语音——finally 结束采集并清理会话。
    private async Task ExecuteSlotAsync(
        QuickEchoSlotId slotId,
        string? voiceTranscript,
        string textInput,
        bool voiceTurn = false)
    {
        // The handle and epoch are snapshot before the await, so finally ends this turn's capture
        // and resets voice state only if no new session has started. A turn at epoch 3 that
        // completes after a reshow at epoch 4 ends its own handle but leaves epoch 4 alone.
        var turnHandle = _voiceCaptureRoot;
        var turnEpoch = _voiceEpoch;
        var slot = QuickEchoSlotDefinition.SlotFor(slotId);
        // The clipboard is read once, at turn start.
        var clipboardAttachment = _vm.ClipboardAttachmentEnabled
            ? QuickEchoClipboardAttachment.ReadCurrent()
            : QuickEchoClipboardAttachment.None;

        // A new turn replaces and cancels the previous one and takes a new generation.
        _turnCts?.Cancel();
        var cts = new CancellationTokenSource();
        _turnCts = cts;
        var generation = ++_turnGeneration;
        // Cleared so that an insert cannot pick up an earlier turn's text while this one is
        // loading.
        _pendingShortcutInsertText = null;
        _vm.ShowLoading(slot);
        StatusText.Text = "";
        // 流式输出逐段回灌 vm
        Action<string> onOutputPartial = partial =>
            Dispatcher.BeginInvoke(() =>
            {
                if (generation != _turnGeneration)
                {
                    return;
                }
                _vm.NoteStreamingChunk(QuickEchoService.StripMarkdownEmphasis(partial));
            });
        // 软超时计时随每条流式块续命
        Action? onActivity = () =>
            Dispatcher.BeginInvoke(() =>
            {
                if (generation != _turnGeneration)
                {
                    return;
                }
                _vm.NoteScheduleKeepAlive();
            });
        try
        {
            // ConfigureAwait(true) keeps the continuation on the UI thread, which the view model
            // and control updates below need.
            var result = await _service.ExecuteAsync(slotId, voiceTranscript, textInput, inputFallback: null, clipboardAttachment: clipboardAttachment, cancellationToken: cts.Token, onOutputPartial: onOutputPartial, onScheduleActivity: onActivity).ConfigureAwait(true);
            if (generation != _turnGeneration)
            {
                return;
            }
            var sourceText = !string.IsNullOrEmpty(voiceTranscript) ? voiceTranscript : textInput;
            // The translate slot shows the source text alongside the output; all other slots show
            // the output alone.
            var displayed = slotId == QuickEchoSlotId.TranslateZhEn
                ? string.Format(AppL10n.Tr("qec.windows.translateBody_fmt"), sourceText, result.OutputText)
                : result.OutputText;
            // This may be null, in which case a later hotkey or globe press closes the panel
            // instead of typing.
            _pendingShortcutInsertText = result.ShortcutInsertText;
            _vm.ShowResult(displayed, false, QuickEchoPanelViewModel.AutoHideSecondsFor(slotId, false));
        }
        catch (OperationCanceledException)
        {
            // Whoever cancelled (a new turn, a show, a dismiss or the soft timeout) has already
            // set the panel state, so nothing is shown here.
            return;
        }
        catch (QuickEchoLoginRequiredException gateEx)
        {
            if (generation != _turnGeneration) return;
            // 回到选择态并显示登录拦截
            _vm.Present(QuickEchoSlotDefinition.NineGrid, _vm.IsPremiumMember, "Alt+Space");
            ShowBlockedSurface(QuickEchoBlockedSurfaceModel.LoginRequired(gateEx.Gate.Phase));
            StatusText.Text = DesktopProtectedActionKind.QuickEcho.GatedStatusText();
            Logger.Warn("quick_echo_panel_login_required phase=" + gateEx.Gate.Phase.RawValue());
        }
        catch (QuickEchoQuotaBlockedException quotaEx)
        {
            if (generation != _turnGeneration) return;
            _vm.Present(QuickEchoSlotDefinition.NineGrid, _vm.IsPremiumMember, "Alt+Space");
            // The quota overlay is built from the verdict and the current entitlement info, which
            // may be null.
            ShowBlockedSurface(QuickEchoBlockedSurfaceModel.QuotaBlocked(quotaEx.Verdict, AppServices.AccountState?.EntitlementInfo));
            StatusText.Text = quotaEx.Message;
            Logger.Warn($"quick_echo_panel_quota_blocked verdict={quotaEx.Verdict}");
        }
        catch (Exception ex)
        {
            if (generation != _turnGeneration) return;
            // ShowResult re-renders through PropertyChanged before the flag is set, so the
            // explicit Render afterwards is what shows the settings button.
            var fixable = QuickEchoFailureMessageMapper.IsSettingsFixable(ex);
            _vm.ShowResult(QuickEchoFailureMessageMapper.Map(ex, slot.Label), failure: true, autoHideSeconds: null);
            _resultSettingsFixable = fixable;
            Render();
            Logger.Warn("quick_echo_panel_slot_fail slot=" + QuickEchoSlotIdWire.ToWire(slotId) + " reason=" + ex.Message);
        }
        finally
        {
            // Runs for every outcome, including stale and cancelled turns, so a voice turn always
            // ends its capture handle.
            if (voiceTurn)
            {
                if (turnHandle != null)
                {
                    QuickEchoCaptureHooks.End(turnHandle);
                }
                if (turnEpoch == _voiceEpoch)
                {
                    ResetVoiceState();
                }
            }
        }
    }

    // 上屏最终文本：只认显式 ShortcutInsertText。
    private async Task InsertShortcutTextAndCloseAsync(string text)
    {
        // The text is cleared before the await and restored on zero length or on an exception, so
        // a failed insert can be retried with the next hotkey or globe press. The panel hands the
        // foreground back to the user's window before typing and comes up again on a failure.
        _pendingShortcutInsertText = null;
        // Null when the control is not hosted in a QuickEchoPanelWindow; the foreground hand-back
        // and the reshow are then skipped.
        var panelWindow = Window.GetWindow(this) as QuickEchoPanelWindow;
        panelWindow?.HandBackForeground();
        try
        {
            // The request id is "qe_shortcut_" plus the first 8 hex digits of a new Guid; only a
            // positive inserted length counts as success.
            var insertedLength = await new TextInsertBridgeAdapter().InsertAsync(text, "qe_shortcut_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            if (insertedLength > 0)
            {
                DismissPanel("shortcut_insert_done");
            }
            else
            {
                _pendingShortcutInsertText = text;
                StatusText.Text = "上屏没成功，再按一次试试。";
                panelWindow?.Show();
            }
        }
        catch (Exception ex)
        {
            Logger.Warn("quick_echo_shortcut_insert_failed err=" + ex.Message);
            _pendingShortcutInsertText = text;
            StatusText.Text = "上屏没成功，再按一次试试。";
            panelWindow?.Show();
        }
    }

    private void GoSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        // Navigates the main window to the Quick Echo settings, restores it from minimized and
        // activates it, then hides the panel.
        HomeNavigationCoordinator.Shared.ShowSettingsQuickEcho();
        var main = Application.Current?.MainWindow;
        if (main != null)
        {
            if (main.WindowState == WindowState.Minimized)
            {
                main.WindowState = WindowState.Normal;
            }
            main.Show();
            main.Activate();
        }
        DismissPanel("go_settings");
    }

    private void Render()
    {
        var kind = _vm.StateKind;
        bool showBlockedHint = _blockedSurfaceModel != null;
        // The grid shows only in Selection and only while no blocked overlay is set.
        SlotGrid.Visibility = kind == QuickEchoPanelStateKind.Selection && !showBlockedHint ? Visibility.Visible : Visibility.Collapsed;
        LoadingSurface.Visibility = kind == QuickEchoPanelStateKind.Loading ? Visibility.Visible : Visibility.Collapsed;
        ResultSurface.Visibility = kind == QuickEchoPanelStateKind.Result ? Visibility.Visible : Visibility.Collapsed;
        // 加载屏副标题
        if (kind == QuickEchoPanelStateKind.Loading && _vm.LoadingSlot is { } loadingSlot)
        {
            LoadingSubtitleText.Text = string.Format(AppL10n.Tr("qec.windows.loadingSubtitle_fmt"), loadingSlot.Label);
        }

        if (kind == QuickEchoPanelStateKind.Result)
        {
            ResultBodyText.Text = _vm.ResultBody;
            // Failures and normal results use different text brushes.
            ResultBodyText.Foreground = _vm.ResultFailure
                ? new SolidColorBrush(Color.FromRgb(255, 141, 152))
                : new SolidColorBrush(Color.FromArgb(184, 227, 232, 239));
            // The settings button appears only for a failed result that the mapper judged fixable
            // in settings.
            GoSettingsButton.Visibility = _vm.ResultFailure && _resultSettingsFixable ? Visibility.Visible : Visibility.Collapsed;
        }
        else
        {
            // Leaving Result clears the flag, so a later result cannot reuse a stale value.
            _resultSettingsFixable = false;
        }

        // The countdown text and its visibility both follow CountdownSeconds; null hides it.
        CountdownText.Text = _vm.CountdownSeconds is { } seconds ? string.Format(AppL10n.Tr("qec.windows.countdown_fmt"), seconds) : "";
        CountdownText.Visibility = _vm.CountdownSeconds != null ? Visibility.Visible : Visibility.Collapsed;

        var isSelection = kind == QuickEchoPanelStateKind.Selection;
        ClipboardRow.Visibility = isSelection ? Visibility.Visible : Visibility.Collapsed;
        // 非会员看锁定提示，会员直接切换剪贴板附带
        ClipboardLockChip.Visibility = isSelection && !_vm.IsPremiumMember ? Visibility.Visible : Visibility.Collapsed;
        ClipboardToggleButton.Visibility = isSelection && _vm.IsPremiumMember ? Visibility.Visible : Visibility.Collapsed;
        // Styling is applied to members only; when attachment is on, the clipboard is read again
        // on each render so the summary stays current.
        if (_vm.IsPremiumMember)
        {
            if (_vm.ClipboardAttachmentEnabled)
            {
                var summary = QuickEchoClipboardAttachment.ReadCurrent().Summary;
                ClipboardToggleButton.Content = "☑ " + summary;
                ClipboardToggleButton.Foreground = new SolidColorBrush(Color.FromRgb(19, 221, 236));
                ClipboardToggleButton.BorderBrush = new SolidColorBrush(Color.FromArgb(128, 19, 221, 236));
                ClipboardToggleButton.Background = new SolidColorBrush(Color.FromArgb(31, 19, 221, 236));
            }
            else
            {
                ClipboardToggleButton.Content = string.Format(AppL10n.Tr("qec.windows.chipOff_fmt"), _vm.ShortcutHint);
                ClipboardToggleButton.Foreground = new SolidColorBrush(Color.FromArgb(148, 169, 178, 191));
                ClipboardToggleButton.BorderBrush = new SolidColorBrush(Color.FromArgb(102, 88, 103, 132));
                ClipboardToggleButton.Background = Brushes.Transparent;
            }
        }
    }

    private void ClipboardToggleButton_Click(object sender, RoutedEventArgs e)
    {
        // No membership check here; the button is only visible to members, and the toggle's
        // property change re-renders the chip.
        _vm.ToggleClipboardAttachment();
    }

    private void ResultCloseButton_Click(object sender, RoutedEventArgs e)
    {
        DismissPanel("cancel_request");
    }

    private void DismissPanel(string reason)
    {
        // The capture session ends before the turn is cancelled; the finally block of a cancelled
        // voice turn may then end the same handle again.
        if (_voiceState != VoiceState.None)
        {
            var root = _voiceCaptureRoot;
            if (root != null)
            {
                QuickEchoCaptureHooks.End(root);
            }
            ResetVoiceState();
        }
        _turnCts?.Cancel();
        // Bumping the generation drops any streaming chunks and results still in flight.
        _turnGeneration++;
        _pendingShortcutInsertText = null;
        _vm.Dismiss(reason);
        // Hidden, not closed, so the same control is shown again on the next open.
        Window.GetWindow(this)?.Hide();
    }

    /// <summary>
    /// Lets callers outside the panel show the login overlay.
    /// </summary>
    public void ShowLoginRequired(DesktopLoginFirstPhase phase)
    {
        ShowBlockedSurface(QuickEchoBlockedSurfaceModel.LoginRequired(phase));
        StatusText.Text = DesktopProtectedActionKind.QuickEcho.GatedStatusText();
    }

    private void ShowBlockedSurface(QuickEchoBlockedSurfaceModel model)
    {
        // Stored before Render so the grid is hidden in the same pass.
        _blockedSurfaceModel = model;
        BlockedTitleText.Text = model.Title;
        BlockedBodyText.Text = model.Body;
        BlockedBadgeText.Text = model.BadgeText;
        var metaText = model.MetaText;
        if (string.IsNullOrEmpty(metaText))
        {
            BlockedMetaText.Visibility = Visibility.Collapsed;
        }
        else
        {
            BlockedMetaText.Text = metaText;
            BlockedMetaText.Visibility = Visibility.Visible;
        }
        ConfigureActionButton(BlockedPrimaryButton, model.PrimaryActionText, model.PrimaryActionKind);
        ConfigureActionButton(BlockedSecondaryButton, model.SecondaryActionText, model.SecondaryActionKind);
        BlockedSurface.Visibility = Visibility.Visible;
        Render();
    }

    private void HideBlockedSurface()
    {
        _blockedSurfaceModel = null;
        BlockedSurface.Visibility = Visibility.Collapsed;
        Render();
    }

    private static void ConfigureActionButton(Button button, string? text, QuickEchoBlockedActionKind kind)
    {
        // A button is hidden when its action kind is None or its text is blank.
        if (kind == QuickEchoBlockedActionKind.None || string.IsNullOrWhiteSpace(text))
        {
            button.Visibility = Visibility.Collapsed;
            return;
        }
        button.Content = text;
        button.Visibility = Visibility.Visible;
    }

    private void BlockedPrimaryButton_Click(object sender, RoutedEventArgs e)
    {
        // Ignores a click that lands after the overlay was cleared.
        if (_blockedSurfaceModel == null) return;
        HandleBlockedAction(_blockedSurfaceModel.PrimaryActionKind);
    }

    private void BlockedSecondaryButton_Click(object sender, RoutedEventArgs e)
    {
        if (_blockedSurfaceModel == null) return;
        HandleBlockedAction(_blockedSurfaceModel.SecondaryActionKind);
    }

    private void HandleBlockedAction(QuickEchoBlockedActionKind kind)
    {
        switch (kind)
        {
            case QuickEchoBlockedActionKind.Account:
                ShowAccountSettings();
                break;
            case QuickEchoBlockedActionKind.Retry:
            // Retry and Dismiss both just remove the overlay and return to the selection grid.
            // Neither of them retries the blocked request.
            case QuickEchoBlockedActionKind.Dismiss:
                HideBlockedSurface();
                StatusText.Text = "";
                break;
        }
    }

    private static void ShowAccountSettings()
    {
        HomeNavigationCoordinator.Shared.ShowSettingsAccount();
        var main = Application.Current?.MainWindow;
        if (main == null) return;
        // Shows the window, restores it from minimized, then activates it so it comes to the
        // front.
        if (!main.IsVisible) main.Show();
        if (main.WindowState == WindowState.Minimized) main.WindowState = WindowState.Normal;
        main.Activate();
    }
}
