/*
 * Drives the Quick Echo panel through the hidden, selection, loading and result states, raising
 * PropertyChanged for each property it changes so a view can bind to it. Present opens selection.
 * The loading, streaming, result and dismiss calls do nothing unless the panel is presented, and
 * Dismiss returns the panel to hidden. Two background timers run beside these states: an auto-hide
 * countdown for results, and a loading timeout that turns a stalled request into a failure result.
 * Each timer is owned by a CancellationTokenSource field that is replaced on every restart, and
 * its callbacks reach state only through the injected post action.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using PeldeNor.Util;

namespace PeldeNor.QuickEcho
{
    /// <summary>
    /// QuickEcho 系统版本面板状态机（结构镜像 `QuickEchoMacPanelHost.swift` 的
    /// selection / loading / result / hidden 四态 + `QuickEchoPanelView.swift` 的 ClipboardPill）。
    /// 纯 ViewModel：不依赖任何 WPF UI 类型，自动隐藏倒计时注入式（`delay` / `post`）便于
    /// xUnit 直测，显示层（WPF `QuickEchoPanelWindow`）由 App 集成提交实例化。
    /// </summary>
    public sealed class QuickEchoPanelViewModel : INotifyPropertyChanged
    {
        /// <summary>Schedule（海狸 scene2）类槽位 loading 超时；通用 sink 用默认值。</summary>
        public static readonly TimeSpan ScheduleLoadingTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Used for every sink other than Schedule.
        /// </summary>
        public static readonly TimeSpan DefaultLoadingTimeout = TimeSpan.FromSeconds(45);

        /// <summary>
        /// Awaited once per countdown second and once for the whole loading timeout. It defaults to
        /// Task.Delay, and a test can substitute a delay that completes at once.
        /// </summary>
        private readonly Func<TimeSpan, CancellationToken, Task> _delay;
        /// <summary>
        /// Runs timer results against the view model. The default runs them inline on the
        /// thread-pool thread of the timer task, so a UI host should pass a dispatcher post.
        /// </summary>
        private readonly Action<Action> _post;
        /// <summary>
        /// Only the latest source is kept. Cancelling it makes the running task and any callback it
        /// has already posted bail out, because both check the token they captured.
        /// </summary>
        private CancellationTokenSource? _countdownCts;
        private CancellationTokenSource? _loadingTimeoutCts;

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>倒计时自然走到 0（未被手动取消/新结果复位）时触发，供宿主真正隐藏面板。</summary>
        public event Action? AutoHideElapsed;
        /// <summary>loading 保底超时触发（已由本类退出 loading），供宿主收尾上下文/通知回包。</summary>
        public event Action? LoadingTimedOut;

        public IReadOnlyList<QuickEchoSlotDefinition> Slots { get; private set; } =
            Array.Empty<QuickEchoSlotDefinition>();
        public QuickEchoPanelStateKind StateKind { get; private set; } = QuickEchoPanelStateKind.Hidden;
        public QuickEchoSlotDefinition? LoadingSlot { get; private set; }
        public string ResultBody { get; private set; } = "";
        public bool ResultFailure { get; private set; }
        public int? CountdownSeconds { get; private set; }
        public bool ClipboardAttachmentEnabled { get; private set; }
        public bool IsPremiumMember { get; private set; }
        public string ShortcutHint { get; private set; } = "Alt+Space";

        /// <summary>
        /// True in the selection, loading and result states, which is what lets the Show and Note
        /// methods and Dismiss act.
        /// </summary>
        public bool IsPresented => StateKind != QuickEchoPanelStateKind.Hidden;

        public QuickEchoPanelViewModel(
            Func<TimeSpan, CancellationToken, Task>? delay = null,
            Action<Action>? post = null)
        {
            _delay = delay ?? Task.Delay;
            _post = post ?? (a => a());
        }

        /// <summary>Quick Echo 自动隐藏倒计时策略（镜像 mac `autoHideSeconds(for:)`）：翻译 10s，
        /// 写提示词/精确输入/自建槽 2s，Ask AI 与失败结果常驻（null）。</summary>
        public static int? AutoHideSecondsFor(QuickEchoSlotId slotId, bool failure)
        {
            // A failure always yields null, so a failed result stays up until it is dismissed. For
            // example, TranslateZhEn gives 10 on success and null on failure. Any id not listed
            // here also gives null.
            if (failure) return null;
            return slotId switch
            {
                QuickEchoSlotId.TranslateZhEn => 10,
                QuickEchoSlotId.PromptWriter or QuickEchoSlotId.PreciseInput
                    or QuickEchoSlotId.CustomSlot1 or QuickEchoSlotId.CustomSlot2
                    or QuickEchoSlotId.CustomSlot3 => 2,
                _ => null,
            };
        }

        public void Present(IReadOnlyList<QuickEchoSlotDefinition> slots, bool isPremium,
            string shortcutHint = "Alt+Space")
        {
            // Both timers are stopped first, so a countdown or timeout from an earlier session
            // cannot hide the new selection or turn it into a failure.
            CancelCountdown();
            CancelLoadingTimeout();
            Slots = slots;
            IsPremiumMember = isPremium;
            ShortcutHint = shortcutHint;
            SetState(QuickEchoPanelStateKind.Selection);
            Logger.Info($"win_quick_echo_panel_show slot_count={slots.Count} premium={(isPremium ? 1 : 0)}");
        }

        public void ShowLoading(QuickEchoSlotDefinition slot)
        {
            if (!IsPresented) return;
            // Only the countdown is cancelled here, because StartLoadingTimeout below cancels any
            // earlier timeout itself before arming a new one.
            CancelCountdown();
            LoadingSlot = slot;
            SetState(QuickEchoPanelStateKind.Loading);
            StartLoadingTimeout(slot);
            Logger.Info($"win_quick_echo_panel_loading slot_id={QuickEchoSlotIdWire.ToWire(slot.Id)}");
        }

        public void ShowResult(string body, bool failure = false, int? autoHideSeconds = null)
        {
            if (!IsPresented) return;
            // Stops the loading timeout. LoadingSlot is left set, so a later streaming chunk can
            // still re-arm a timeout.
            CancelLoadingTimeout();
            // results 面板任一 turn 终态（完成或本地失败）都复位剪贴板 pill（无跨 turn 残留）。
            ResetClipboardAttachment("turn_terminal");
            ResultBody = body;
            ResultFailure = failure;
            SetState(QuickEchoPanelStateKind.Result);
            // With null, any running countdown is cancelled and the result stays up. A value of
            // zero or less goes to StartCountdown, which clears the countdown without ever raising
            // AutoHideElapsed.
            if (autoHideSeconds is { } seconds)
            {
                StartCountdown(seconds);
            }
            else
            {
                CancelCountdown();
            }
            Logger.Info($"win_quick_echo_panel_result failure={(failure ? 1 : 0)}");
        }

        /// <summary>
        /// Unlike ShowResult, the loading timeout keeps running while partial text is shown. That
        /// is why the timeout callback also accepts the Result state.
        /// </summary>
        public void ShowStreaming(string body)
        {
            if (!IsPresented) return;
            CancelCountdown();
            ResultBody = body;
            ResultFailure = false;
            SetState(QuickEchoPanelStateKind.Result);
        }

        /// <summary>
        /// 收到 SSE stdout chunk：镜像 mac `noteLoadingPanelActivity`——存在 loading 座位时
        /// 用保底窗口刷新超时，随后以 body 文本走 streaming。
        /// </summary>
        public void NoteStreamingChunk(string body)
        {
            if (!IsPresented) return;
            // Each chunk pushes the deadline out by a full timeout. On a default slot, chunks
            // arriving every 5s never reach the 45s limit.
            if (LoadingSlot is { } loadingSlot)
            {
                StartLoadingTimeout(loadingSlot);
            }
            ShowStreaming(body);
        }

        /// <summary>收到 SSE schedule 事件（附带保活心跳）可见性保理：macOS
        /// `noteLoadingPanelActivity()` 避免长保活窗口下 loading 卡片提前消失；Windows
        /// loading 保底超时是整局 VM 级计时，心跳到达时重算截止时间，键入提纯阶段
        /// （焦点已在用户 App）的长空窗不会把面板误判为死锁超时。非 loading 态 no-op。</summary>
        public void NoteScheduleKeepAlive()
        {
            // Unlike NoteStreamingChunk, a keep-alive refreshes the timeout only while still
            // loading, not once streaming text has switched the state to Result.
            if (!IsPresented || StateKind != QuickEchoPanelStateKind.Loading) return;
            if (LoadingSlot is { } loadingSlot)
            {
                StartLoadingTimeout(loadingSlot);
            }
        }

        public void Dismiss(string reason)
        {
            if (!IsPresented) return;
            // Both timers are stopped before hiding, so neither can later post a timeout result or
            // an AutoHideElapsed for a panel that is already closed.
            CancelLoadingTimeout();
            ResetClipboardAttachment(reason);
            CancelCountdown();
            SetState(QuickEchoPanelStateKind.Hidden);
            Logger.Info($"win_quick_echo_panel_hide reason={reason}");
        }

        public void ToggleClipboardAttachment()
        {
            // Non-members cannot switch the attachment on. The property stays unchanged and no
            // event is raised.
            if (!IsPremiumMember) return;
            ClipboardAttachmentEnabled = !ClipboardAttachmentEnabled;
            Raise(nameof(ClipboardAttachmentEnabled));
        }

        public void ResetClipboardAttachment(string reason)
        {
            // The log is written only when the attachment was actually on. The property is still
            // forced to false and the change event is raised every time.
            if (ClipboardAttachmentEnabled)
            {
                Logger.Info($"win_quick_echo_clipboard_reset reason={reason}");
            }
            ClipboardAttachmentEnabled = false;
            Raise(nameof(ClipboardAttachmentEnabled));
        }

        public void StartCountdown(int seconds)
        {
            CancelCountdown();
            // Zero or negative seconds means no countdown, and AutoHideElapsed will not fire.
            if (seconds <= 0)
            {
                CountdownSeconds = null;
                Raise(nameof(CountdownSeconds));
                return;
            }
            CountdownSeconds = seconds;
            Raise(nameof(CountdownSeconds));
            var cts = new CancellationTokenSource();
            _countdownCts = cts;
            // With seconds = 3, the ticks post 2, then 1, then null; the null tick raises
            // AutoHideElapsed. The panel is not hidden here, and hiding is left to the host.
            _ = Task.Run(async () =>
            {
                var remaining = seconds;
                while (remaining > 0)
                {
                    try
                    {
                        await _delay(TimeSpan.FromSeconds(1), cts.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        // A cancelled delay ends the loop and the task without posting anything.
                        break;
                    }
                    // Checked again because an injected delay may ignore the token and complete
                    // normally after a cancel.
                    if (cts.IsCancellationRequested) return;
                    remaining -= 1;
                    var value = remaining <= 0 ? (int?)null : remaining;
                    _post(() =>
                    {
                        // Re-checked at post time, since a cancel or restart may land between
                        // queuing this callback and running it.
                        if (cts.IsCancellationRequested) return;
                        CountdownSeconds = value;
                        Raise(nameof(CountdownSeconds));
                        if (value is null)
                        {
                            AutoHideElapsed?.Invoke();
                        }
                    });
                }
            });
        }

        public void CancelCountdown()
        {
            _countdownCts?.Cancel();
            _countdownCts = null;
            CountdownSeconds = null;
            Raise(nameof(CountdownSeconds));
        }

        private void StartLoadingTimeout(QuickEchoSlotDefinition slot)
        {
            CancelLoadingTimeout();
            // Schedule slots get 30s and every other sink gets 45s.
            var timeout = slot.Sink == QuickEchoSlotSink.Schedule
                ? ScheduleLoadingTimeout
                : DefaultLoadingTimeout;
            var cts = new CancellationTokenSource();
            _loadingTimeoutCts = cts;
            _ = Task.Run(async () =>
            {
                try
                {
                    await _delay(timeout, cts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                if (cts.IsCancellationRequested) return;
                _post(() =>
                {
                    if (cts.IsCancellationRequested) return;
                    // A timeout that fires after the panel has gone back to selection or hidden is
                    // ignored.
                    if (StateKind != QuickEchoPanelStateKind.Loading
                        && StateKind != QuickEchoPanelStateKind.Result)
                    {
                        return;
                    }
                    Logger.Warn("win_quick_echo_loading_timeout "
                        + $"slot_id={QuickEchoSlotIdWire.ToWire(slot.Id)}");
                    // Raised before ShowResult, so handlers still see the Loading or Result state.
                    // ShowResult then resets the clipboard pill and shows a failure with no
                    // countdown, which stays up until dismissed.
                    LoadingTimedOut?.Invoke();
                    ShowResult(
                        $"Quick Echo · {slot.Label} 等候超时，请再试一次。",
                        failure: true);
                });
            });
        }

        private void CancelLoadingTimeout()
        {
            _loadingTimeoutCts?.Cancel();
            _loadingTimeoutCts = null;
        }

        /// <summary>
        /// IsPresented is derived from StateKind, so it is raised on every state change too.
        /// </summary>
        private void SetState(QuickEchoPanelStateKind kind)
        {
            StateKind = kind;
            Raise(nameof(StateKind));
            Raise(nameof(IsPresented));
        }

        private void Raise(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
