/*
 * Hosts a single shared Quick Echo panel window, created lazily and reused across openings.
 * EnsureVisible records the window that was in front only when the panel was hidden, then shows or
 * restores the panel, activates it and queues its positioning. It then tells the panel content
 * whether this was a first show, a restore from minimized, or a reopen while already visible.
 * HandBackForeground later reactivates the recorded window and hides the panel. Positioning places
 * the panel above the pet, or in the centre of the work area, and then clamps it inside the work
 * area margins.
 */
using System.Runtime.InteropServices;
using System.Windows.Input;
using PeldeNor.Pet;

namespace PeldeNor.QuickEcho
{
    /// <summary>
    /// 持久化共享 Quick Echo 面板窗口（镜像 macOS `PersistentChatWindow` 单场景容器职责）。
    /// WPF 窗口，默认隐藏，按需创建并复用单一实例。
    /// 定位强绑桌宠（对齐 macOS）：出现在桌宠上方
    /// （桌宠可见时）；桌宠不可用时回退工作区居中锚点。
    /// </summary>
    public partial class QuickEchoPanelWindow : System.Windows.Window
    {
        /// <summary>
        /// Null until the first show and again after Closed. Hide, from Esc or HandBackForeground,
        /// keeps the instance for reuse.
        /// </summary>
        private static QuickEchoPanelWindow? s_shared;

        /// <summary>The window in front before the panel came up; a result is typed back into it.</summary>
        private static System.IntPtr s_previousForeground;

        public QuickEchoPanelWindow()
        {
            InitializeComponent();
            Closed += (_, _) =>
            {
                // The reference check stops a closing older instance from clearing a newer shared
                // one.
                if (ReferenceEquals(s_shared, this)) s_shared = null;
            };
        }

        public static void ShowShared()
        {
            EnsureVisible();
        }

        /// <summary>
        /// 底栏 🌐 图钉模式开关的共享实例转发入口。未创建（从未显示）或未显示时 no-op、
        /// 返回 false——调用方据此把地球键退回默认回车。
        /// 跨线程防护：Dispatcher 为空或已开始 shutdown 时直接返回 false。
        /// </summary>
        public static bool TryHandleGlobeToggle()
        {
            var window = s_shared;
            if (window is null) return false;
            var dispatcher = window.Dispatcher;
            if (dispatcher is null || dispatcher.HasShutdownStarted) return false;
            // Invoke runs synchronously on the window's thread, so the caller waits for the
            // answer. A hidden window returns false without asking the panel.
            return dispatcher.Invoke(() =>
                window.IsVisible && window.Panel.TryHandleGlobeToggle());
        }

        /// <summary>
        /// 打开共享面板并显示登录引导（静默使用失败走登录优先收口），调用方先 Claim
        /// 焦点来源。对齐 macOS `QuickEchoPanelHost.showLoginRequired`。
        /// </summary>
        public static void ShowSharedLoginRequired(Account.DesktopLoginFirstPhase phase)
        {
            var window = EnsureVisible();
            window.Panel.ShowLoginRequired(phase);
        }

        private static QuickEchoPanelWindow EnsureVisible()
        {
            s_shared ??= new QuickEchoPanelWindow();
            // Both flags are read before Show and the restore change them, because the branch
            // below depends on the state before this call.
            var wasVisible = s_shared.IsVisible;
            var wasMinimized = s_shared.WindowState == System.Windows.WindowState.Minimized;
            if (!wasVisible)
            {
                // Recorded only on a hidden-to-shown transition, so a hotkey reopen keeps the
                // original target instead of capturing the panel itself.
                s_previousForeground = GetForegroundWindow();
                s_shared.Show();
            }
            if (wasMinimized)
            {
                s_shared.WindowState = System.Windows.WindowState.Normal;
            }
            s_shared.Activate();
            s_shared.Focus();
            // Deferred to Loaded priority so that the size measured after Show is available.
            // PositionAbovePet falls back to Width and Height while the actual size is still zero.
            s_shared.Dispatcher.BeginInvoke(
                new System.Action(s_shared.PositionAbovePet),
                System.Windows.Threading.DispatcherPriority.Loaded);
            if (wasVisible && wasMinimized)
            {
                s_shared.Panel.OnRestoredFromMinimized();
            }
            else if (wasVisible)
            {
                s_shared.Panel.OnHotkeyReopen();
            }
            else
            {
                s_shared.Panel.OnPanelShown();
            }
            return s_shared;
        }

        /// <summary>
        /// 定位强绑桌宠（PM 2026-07-19 惊喜定位修订）：面板底边在桌宠顶部上方短间隔、
        /// 水平对齐桌宠中心；桌宠不可用时回退工作区居中。边界约束避免面板溢出屏幕。
        /// </summary>
        private void PositionAbovePet()
        {
            var workArea = System.Windows.SystemParameters.WorkArea;
            var width = ActualWidth > 0 ? ActualWidth : Width;
            var height = ActualHeight > 0 ? ActualHeight : Height;
            var petRect = PetWindow.Shared?.PetRect;
            double targetLeft;
            double targetTop;
            if (petRect is { Width: > 0 } pet)
            {
                // For example, a pet at Left 100 with Width 80 and a panel width of 300 gives 100
                // + 40 − 150 = −10. A pet Bottom of 500 with a panel height of 200 gives 500 − 30
                // − 200 − 8 = 262.
                targetLeft = pet.Left + pet.Width / 2 - width / 2;
                targetTop = (pet.Bottom - PetTopOffset)
                    - height - RelativeYPetGap;
            }
            else
            {
                // 无桌宠回退：工作区居中
                targetLeft = workArea.Left + (workArea.Width - width) / 2;
                targetTop = workArea.Top + (workArea.Height - height) / 2;
            }
            // Clamped to the work area minus ScreenMargin. If the panel is wider than the area
            // allows, the outer Max wins and the left edge stays at the margin; −10 becomes
            // workArea.Left + 12.
            Left = System.Math.Max(
                workArea.Left + ScreenMargin,
                System.Math.Min(targetLeft, workArea.Right - width - ScreenMargin));
            Top = System.Math.Max(
                workArea.Top + ScreenMargin,
                System.Math.Min(targetTop, workArea.Bottom - height - ScreenMargin));
        }

        /// <summary>Brings the window the user was in to the front and hides the panel.</summary>
        internal void HandBackForeground()
        {
            // A zero handle is skipped, but the panel is hidden either way. The stored handle is
            // not cleared, so a later call reuses it until the next hidden-to-shown transition
            // records a new one.
            if (s_previousForeground != System.IntPtr.Zero) SetForegroundWindow(s_previousForeground);
            Hide();
        }

        [DllImport("user32.dll")]
        private static extern System.IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetForegroundWindow(System.IntPtr hWnd);

        /// <summary>桌宠顶边相对桌宠矩形底边的高度（设计尺度）。</summary>
        private const double PetTopOffset = 30;

        /// <summary>对齐 macOS 面板↔桌宠相对竖向关系：底边距桌宠顶边 8pt（设计尺度）。</summary>
        private const double RelativeYPetGap = 8;

        /// <summary>工作区上限/下限钳制边距（屏幕边缘安全区）。</summary>
        private const double ScreenMargin = 12;

        /// <summary>
        /// Esc 隐藏面板，已处理的按键标 Handled 不落到系统默认。
        /// </summary>
        private void OnKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                // Esc only hides the panel. It does not call HandBackForeground, so the earlier
                // window is not explicitly reactivated.
                Hide();
                e.Handled = true;
            }
        }
    }
}
