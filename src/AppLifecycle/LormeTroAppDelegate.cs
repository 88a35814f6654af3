// LormeTroAppDelegate / TrayService (AppLifecycle).
// Bootstrap: start PendingSubmit/rehydrate, pet state + recording hooks, analytics tracker,
// update + check-version, Globe hook, fire-and-forget account coordinator + launch pending submit
// + pending-submit bubble window pre-create.
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using PeldeNor.Account;
using PeldeNor.Audio;
using PeldeNor.Dictation;
using PeldeNor.Globe;
using PeldeNor.Pet;
using PeldeNor.QuickEcho;
using PeldeNor.Update;
using PeldeNor.Util;

namespace PeldeNor.AppLifecycle;

/// <summary>Static entry from App.OnStartup.</summary>
public static class LormeTroAppDelegate
{
    /// <summary>
    /// Created by the first Bootstrap call. Its token goes to the update schedule, the version
    /// check, the token-provider lambdas, the quota preflight and the background session task, so
    /// one Cancel in Shutdown stops all of them. It is null before bootstrap and after shutdown,
    /// which is why the lambdas read `_appCts?.Token ?? CancellationToken.None`.
    /// </summary>
    private static CancellationTokenSource? _appCts;
    private static LocalRecordingController? _recordingController;
    private static RecordingMaxDurationCoordinator? _maxDurationCoordinator;
    private static UpdateCoordinator? _updateCoordinator;
    private static VersionCheckService? _versionCheckService;
    private static AnalyticsTracker? _analyticsTracker;
    private static GlobeHotkeyHook? _globeHotkeyHook;
    private static PetWindow? _petWindow;
    private static PetListeningDotsManager? _petListeningDotsManager;
    private static PetRecordingCountdownManager? _petRecordingCountdownManager;
    private static PetLifecycleBridge? _petLifecycleBridge;
    private static IDisposable? _screenInsertSubscription;
    /// <summary>
    /// Guards only the _bootstrapped check-and-set and the creation of the token source. The rest
    /// of Bootstrap and Shutdown runs outside the lock.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Bootstrap sets this to true and Shutdown sets it back to false. A repeated Bootstrap returns
    /// at once, and Shutdown does nothing unless a start has claimed the flag; a Bootstrap after
    /// Shutdown would run the whole start again.
    /// </summary>
    private static bool _bootstrapped;

    /// <summary>The update coordinator the start made; the settings page checks through it.</summary>
    public static UpdateCoordinator? Updates => _updateCoordinator;

    /// <summary>
    /// Builds services in an order they depend on. The bus and coordinator come before the
    /// recording controller, the max-duration coordinator before the countdown manager that takes
    /// it, and the bubble window before the background task that may submit pending text.
    /// </summary>
    public static void Bootstrap(Application app)
    {
        // Two concurrent callers cannot both see false here, so only one runs the start.
        lock (Sync)
        {
            if (_bootstrapped) return;
            _bootstrapped = true;
            _appCts = new CancellationTokenSource();
        }

        Logger.Info("app_bootstrap phase=all version=0.0.1");

        // (a) PendingSubmitBubbleVM rehydrate.
        PendingSubmitBubbleVM.Shared.Start();

        // (b) Pet state + lifecycle bridge.
        PetStateController.Shared.Start();

        // One shared bus links the pieces: the controller publishes recording events, and the
        // screen-insert subscription, max-duration coordinator, dots manager and analytics tracker
        // all listen to it.
        var lifecycleBus = RecordingLifecycleBus.Shared;
        var engine = new AudioCaptureEngine(new WasapiAudioCaptureBackend());
        // The token lambdas below capture this coordinator and run only when the controller calls
        // them, so each call reads the current session token rather than the one present at
        // bootstrap.
        var coordinator = AppServices.EnsureCoordinator();
        var localAsrFallback = new LocalAsrFallback("zh-CN");
        // RecordingLifecycleBus + AudioCapture→ASR + token providers.
        _recordingController = new LocalRecordingController(
            engine,
            lifecycleBus,
            localAsrFallback,
            () => coordinator.Session.AccessTokenOrNull,
            () => coordinator.EnsureFreshTokenAsync(_appCts?.Token ?? CancellationToken.None),
            () => coordinator.ForceRefreshTokenAsync(_appCts?.Token ?? CancellationToken.None),
            coordinator.Device.Id,
            AccountSyncCoordinator.ResolveBaseUrl());

        // "ready" triggers the paste: recognised text from either engine is typed into the focused app.
        _screenInsertSubscription = SubscribeScreenInsert(lifecycleBus, new LiveRetryBubbleEffectPort(lifecycleBus));

        // Quick-echo recording bridge: the quick-echo panel drives capture through these hooks.
        var recordingController = _recordingController;
        // The hooks close over the local recordingController, not the field, so they keep calling
        // the same controller even after Shutdown nulls _recordingController.
        QuickEchoCaptureHooks.Register(
            begin:
                async onFinal =>
                {
                    // When the account gate refuses QuickEcho, begin returns null and no capture
                    // starts.
                    if (!AppServices.EnsureAccountState().GateProtectedAction(DesktopProtectedActionKind.QuickEcho).AllowsProtectedActions)
                    {
                        Logger.Info("quick_echo_voice_begin_gated");
                        return null;
                    }
                    return await recordingController.BeginQuickEchoCaptureAsync(onFinal);
                },
            stopForSlot:
                () =>
                {
                    // Stop the recording of the current slot; the panel stays open.
                    recordingController.StopQuickEchoForSlot();
                },
            cancel:
                root =>
                {
                    // Discard the capture owned by this token.
                    recordingController.CancelQuickEchoCapture(root);
                },
            end:
                root =>
                {
                    // End of a hold-to-talk for this token.
                    recordingController.EndQuickEchoCapture(root);
                });

        // Max-duration coordinator: stops the recording once the limit is reached.
        _maxDurationCoordinator = new RecordingMaxDurationCoordinator(
            lifecycleBus,
            reason =>
            {
                // The flag is raised before the stop is requested, so it is already set when the
                // stop lands. The `?.` makes this a no-op once Shutdown has cleared the
                // controller.
                QuickEchoCaptureHooks.MaxDurationStopPending = true;
                _recordingController?.StopRecording(reason);
                return Task.CompletedTask;
            });
        _maxDurationCoordinator.Start();

        // 多次聆听 dots manager + 录音阈值提示 countdown manager + pet lifecycle bridge.
        _petListeningDotsManager = new PetListeningDotsManager(lifecycleBus);
        // The countdown reuses the max-duration coordinator's default thresholds.
        _petRecordingCountdownManager = new PetRecordingCountdownManager(_maxDurationCoordinator);
        // The bridge joins the shared pet state with both managers. It is started only after all
        // three exist.
        _petLifecycleBridge = new PetLifecycleBridge(
            PetStateController.Shared,
            _petListeningDotsManager,
            _petRecordingCountdownManager);
        _petLifecycleBridge.Start();

        // UpdateCoordinator + check-version.
        _updateCoordinator = new UpdateCoordinator();
        // _appCts is non-null here because the lock block above just assigned it.
        _updateCoordinator.StartBackgroundSchedule(_appCts.Token);
        _versionCheckService = new VersionCheckService();
        // check-version requires an upgrade: show the blocking forced-update page.
        _versionCheckService.ForceUpgradeRequired += ForceUpdateWindow.ShowBlocking;
        _versionCheckService.Start(_appCts.Token);

        // Analytics tracker.
        _analyticsTracker = AnalyticsTracker.Init(lifecycleBus);
        _analyticsTracker.TrackAppLaunch();
        // With no current Application, foreground and background tracking are not attached, but
        // the launch is still recorded.
        if (Application.Current is { } curApp)
        {
            curApp.Activated += (_, _) => _analyticsTracker?.TrackForeground();
            curApp.Deactivated += (_, _) => _analyticsTracker?.TrackBackground();
        }

        // Globe hotkey hook. Alt+Space → quick echo.
        _globeHotkeyHook = new GlobeHotkeyHook();
        // An open quick-echo panel gets the toggle first. Otherwise the gated toggle runs
        // fire-and-forget, so the hook callback returns without waiting.
        _globeHotkeyHook.OnHotkeyToggle += () =>
        {
            // An open quick-echo panel handles the toggle itself; otherwise toggle recording.
            if (QuickEchoPanelWindow.TryHandleGlobeToggle()) return;
            _ = ToggleRecordingBehindAccountGateAsync();
        };
        _globeHotkeyHook.OnAltSpace += ShowQuickEchoBehindAccountGate;
        // Installed only after both handlers are attached.
        _globeHotkeyHook.Install();

        // Pending-submit bubble window — pre-create on the UI dispatcher so subsequent
        // BeginInvoke callbacks have a live HwndSource.
        PendingSubmitBubbleWindow.EnsureCreated();

        // (d) Session restore + RefreshAll + SubmitAllPending.
        var bootstrapCt = _appCts.Token;
        // Runs off the UI thread in sequence: restore the saved session, refresh with it, then
        // submit pending items. Each step awaits the one before, so submissions use refreshed
        // state.
        _ = Task.Run(async () =>
        {
            await AppServices.EnsureAccountState()
                .RestorePersistedSessionIfNeededAsync("app_bootstrap", bootstrapCt)
                .ConfigureAwait(false);
            await coordinator.RefreshAllAsync(bootstrapCt).ConfigureAwait(false);
            await coordinator.SubmitAllPendingAsync(bootstrapCt).ConfigureAwait(false);
        });

        // Application exit drives teardown, which the _bootstrapped flag keeps to a single run.
        app.Exit += (_, _) => Shutdown();
    }

    /// <summary>Types every ScreenInsertReadyEvent's text into the focused app through the port.</summary>
    internal static IDisposable SubscribeScreenInsert(RecordingLifecycleBus bus, IRetryBubbleEffectPort port) =>
        bus.Subscribe(async ev =>
        {
            // Every other event type on the bus is ignored by this subscriber.
            if (ev is not ScreenInsertReadyEvent ready) return;
            var p = ready.Payload;
            try
            {
                // A null TraceId is passed as an empty string, both here and in the held-text
                // fallback.
                var outcome = await port.InsertAsync(p.Text, p.LogicalTurnId, p.AttemptTurnId, p.TraceId ?? "").ConfigureAwait(false);
                Logger.Info($"screen_insert_done logical={p.LogicalTurnId} outcome={outcome}");
            }
            catch (Exception ex)
            {
                // The text did not reach the target app: it is held for the pending-submit bubble.
                Logger.Error($"screen_insert_failed logical={p.LogicalTurnId} err={ex.Message}");
                // On any insert failure the same text and turn ids are re-emitted as a
                // TextHeldEvent stamped with the current Unix milliseconds, so the text is kept
                // rather than dropped. The focus id is empty and the pid null.
                bus.Emit(new TextHeldEvent(new TextHeldPayload(p.LogicalTurnId, p.AttemptTurnId, p.Text,
                    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), FocusBundleId: "", FocusPid: null, p.TraceId ?? "")));
            }
        });

    /// <summary>Toggles recording behind the account and quota gates.</summary>
    public static void RequestToggleRecording()
    {
        _ = ToggleRecordingBehindAccountGateAsync();
    }

    /// <summary>
    /// Checks run in order: suppress window, active recording, visible bubble, login gate, quota
    /// preflight, and only then start. For example, a press while Recording skips both gates, so an
    /// active recording can always be toggled off.
    /// </summary>
    private static async Task ToggleRecordingBehindAccountGateAsync()
    {
        if (PendingSubmitBubbleVM.Shared.IsSuppressActive)
        {
            Logger.Info("app_hotkey_toggle_suppressed_during_6s_window");
            return;
        }
        // While recording, the toggle goes straight to the controller with no login or quota
        // check.
        if (_recordingController?.State == LocalRecordingController.RecordingState.Recording)
        {
            if (_recordingController != null) await _recordingController.ToggleRecordingAsync().ConfigureAwait(false);
            return;
        }
        // After the suppress window, a tap puts the bubble's held text back at the cursor.
        if (PendingSubmitBubbleVM.Shared.Visible)
        {
            PendingSubmitBubbleVM.Shared.TapAuthorizeInsert();
            return;
        }

        var account = AppServices.EnsureAccountState();
        var gate = account.GateProtectedAction(DesktopProtectedActionKind.Recording);
        if (!gate.AllowsProtectedActions)
        {
            Logger.Warn(
                "recording_login_gate_blocked phase=" + gate.Phase.RawValue() +
                " status=" + DesktopProtectedActionKind.Recording.GatedStatusText());
            return;
        }

        var verdict = await account
            .PreflightRecordingQuotaAsync("recording_hotkey", ct: _appCts?.Token ?? CancellationToken.None)
            .ConfigureAwait(false);
        // Every verdict except Allowed blocks the start. Only BlockedQuota presents the quota
        // surface; other verdicts are just logged.
        if (verdict != AccountQuotaPreflightVerdict.Allowed)
        {
            Logger.Warn($"recording_quota_gate_blocked verdict={verdict}");
            if (verdict == AccountQuotaPreflightVerdict.BlockedQuota)
            {
                QuotaExhaustedSurfaceCoordinator.Shared.Present(
                    QuotaExhaustedState.FromEntitlements(account.EntitlementInfo));
            }
            return;
        }
        // A passing preflight clears any quota surface left from an earlier blocked attempt.
        QuotaExhaustedSurfaceCoordinator.Shared.Dismiss();

        // The field is re-read after the await and may be null if Shutdown ran meanwhile, in which
        // case nothing starts.
        if (_recordingController != null)
        {
            // Optimistic preparing HUD before the engine is fully up.
            PetStateController.Shared.MarkPreparing();
            await _recordingController.ToggleRecordingAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The gate is checked on the calling thread, and both windows are opened through BeginInvoke
    /// on the UI dispatcher. A blocked gate opens the login-required form of the panel with the
    /// gate's phase.
    /// </summary>
    private static void ShowQuickEchoBehindAccountGate()
    {
        var gate = AppServices.EnsureAccountState().GateProtectedAction(DesktopProtectedActionKind.QuickEcho);
        if (!gate.AllowsProtectedActions)
        {
            Logger.Warn(
                "quick_echo_window_login_gate_blocked phase=" + gate.Phase.RawValue() +
                " status=" + DesktopProtectedActionKind.QuickEcho.GatedStatusText());
            ShowQuickEchoLoginRequired(gate.Phase);
            return;
        }

        // Without an Application dispatcher there is no UI thread to open the panel on, so the
        // request is only logged.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            Logger.Warn("quick_echo_window_open_skipped reason=no_dispatcher");
            return;
        }
        dispatcher.BeginInvoke(() =>
        {
            QuickEchoPanelWindow.ShowShared();
            Logger.Info("quick_echo_window_opened trigger=alt_space");
        });
    }

    /// <summary>
    /// Marshals the login-required panel onto the UI thread, like ShowQuickEchoBehindAccountGate
    /// does for the normal panel.
    /// </summary>
    private static void ShowQuickEchoLoginRequired(DesktopLoginFirstPhase phase)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            Logger.Warn("quick_echo_login_required_open_skipped reason=no_dispatcher");
            return;
        }
        dispatcher.BeginInvoke(() =>
        {
            QuickEchoPanelWindow.ShowSharedLoginRequired(phase);
            Logger.Info("quick_echo_window_opened trigger=alt_space_login_gate phase=" + phase.RawValue());
        });
    }

    /// <summary>
    /// Only a call that finds _bootstrapped true tears down. It cancels shared work first, then
    /// removes input sources (hotkey hook, insert subscription), then pet pieces, the coordinator
    /// and controller, and finally stops the shared singletons.
    /// </summary>
    private static void Shutdown()
    {
        lock (Sync)
        {
            if (!_bootstrapped) return;
            _bootstrapped = false;
        }
        Logger.Info("app_shutdown phase=all");
        // Cancel runs before Dispose so awaiting tasks see cancellation. Nulling the field makes
        // the token lambdas fall back to CancellationToken.None.
        _appCts?.Cancel();
        _appCts?.Dispose();
        _appCts = null;
        // The hotkey hook goes early so no new toggle can reach the controller that is disposed
        // below.
        _globeHotkeyHook?.Dispose();
        _globeHotkeyHook = null;
        _screenInsertSubscription?.Dispose();
        _screenInsertSubscription = null;
        _petRecordingCountdownManager?.Dispose();
        _petRecordingCountdownManager = null;
        _petLifecycleBridge?.Dispose();
        _petLifecycleBridge = null;
        _petListeningDotsManager?.Dispose();
        _petListeningDotsManager = null;
        _petWindow?.Close();
        _petWindow = null;
        _maxDurationCoordinator?.Dispose();
        _maxDurationCoordinator = null;
        _recordingController?.Dispose();
        _recordingController = null;
        // Pending-submit bubble shared VM stop.
        PendingSubmitBubbleVM.Shared.Stop();
        PetStateController.Shared.Stop();
        TerminalRemote.TerminalRemoteSidecar.Shared.Stop();
        Notes.EchoLaudeSidecar.Shared.Stop();
    }
}

/// <summary>WinForms tray icon with a show / exit menu for the main window.</summary>
public sealed class TrayService : IDisposable
{
    /// <summary>
    /// The tray icon owned by this service; ExitApp only hides it, while Dispose hides and releases
    /// it.
    /// </summary>
    private readonly System.Windows.Forms.NotifyIcon _icon;
    private readonly Window _main;

    /// <summary>
    /// The icon is visible as soon as it is built. Both the first menu item and a double-click
    /// route to ShowMain, and the last item routes to ExitApp.
    /// </summary>
    public TrayService(Window main)
    {
        _main = main;
        _icon = new System.Windows.Forms.NotifyIcon
        {
            Text = "LormeTro回声派工作台",
            Visible = true,
            Icon = LoadAppIcon(),
        };
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("显示主窗口", null, (_, _) => ShowMain());
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        menu.Items.Add("退出 LormeTro", null, (_, _) => ExitApp());
        _icon.ContextMenuStrip = menu;
        _icon.DoubleClick += (_, _) => ShowMain();
    }

    /// <summary>
    /// Tries the icon tied to the running executable. A null path, a null icon or any exception
    /// falls back to the generic application icon, so construction never fails here.
    /// </summary>
    private static System.Drawing.Icon LoadAppIcon()
    {
        try
        {
            var exePath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
            if (!string.IsNullOrEmpty(exePath))
            {
                var icon = System.Drawing.Icon.ExtractAssociatedIcon(exePath);
                if (icon != null) return icon;
            }
        }
        catch
        {
        }
        return System.Drawing.SystemIcons.Application;
    }

    /// <summary>
    /// Show alone does not undo minimising, so a minimised window is set to Maximized before
    /// Activate brings it forward.
    /// </summary>
    public void ShowMain()
    {
        _main.Show();
        if (_main.WindowState == WindowState.Minimized)
        {
            _main.WindowState = WindowState.Maximized;
        }
        _main.Activate();
    }

    /// <summary>
    /// The icon is hidden before shutdown so it does not stay in the tray after the process exits.
    /// </summary>
    public void ExitApp()
    {
        _icon.Visible = false;
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Hides the icon before releasing it, which is safe to do after ExitApp has already hidden it.
    /// </summary>
    public void Dispose()
    {
        _icon.Visible = false;
        _icon.Dispose();
    }
}
