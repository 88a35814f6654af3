using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using PeldeNor.Util;

namespace PeldeNor.Pet;

/// <summary>
/// Floating ambient pet window. Hosts the mascot engine surface, a
/// placeholder badge shown when the engine is unavailable, and the drag
/// plumbing used while the user positions the pet.
///
/// Click-through: WS_EX_TRANSPARENT extended style toggles between "swallow
/// clicks" (when in placement mode so the user can drag) and "let through"
/// (the default). Toggling at runtime without recreating the window keeps
/// our state machine deterministic.
///
/// Visual state: SetState(state) maps PetState values onto the engine's
/// visual modes and events, and onto the placeholder text as a fallback.
/// </summary>
public partial class PetWindow : Window
{
    private const int GwlExStyle = -20;
    private const int WsExTransparent = 0x20;
    private const string DefaultPetId = "penguin";

    public static PetWindow? Shared { get; private set; }

    private Point? _lastDragPointOnScreen;
    private bool _placementMode;
    private bool _engineReady;

    public PetWindow()
    {
        InitializeComponent();
        Shared = this;
        EngineSurface.ContentBoundsChanged += OnPetContentBoundsChanged;
        // Closed is subscribed twice; this handler only clears Shared if it still points at this
        // window, so a newer PetWindow that replaced it is never cleared.
        Closed += (_, _) => { if (Shared == this) Shared = null; };

        Loaded += (_, _) =>
        {
            PositionAtDesktopBottomCenter();
            StartEngine();
            SetState(PetState.Idle);
        };
        // SourceInitialized is the first point where the HWND exists, so click-through is applied
        // here; ApplyClickThrough returns early while the handle is zero. Positioning runs again
        // on Loaded once layout is done.
        SourceInitialized += (_, _) =>
        {
            PositionAtDesktopBottomCenter();
            ApplyClickThrough();
        };
        Closed += (_, _) => EngineSurface.Stop();
    }

    private void StartEngine()
    {
        var petId = PetVisibilityStore.Shared.SelectedLoadout.EnginePetId;
        // An empty or null engine id falls back to "penguin" so Start always receives a usable id.
        if (string.IsNullOrEmpty(petId)) petId = DefaultPetId;
        // Start returning false leaves the placeholder badge visible and SetState keeps writing
        // state text into it.
        _engineReady = EngineSurface.Start(petId);
        PlaceholderBadge.Visibility = _engineReady ? Visibility.Collapsed : Visibility.Visible;
        if (!_engineReady)
            Logger.Warn("pet_engine_unavailable · echobar.dll 缺失 → 显占位徽标");
    }

    /// <summary>切换吉祥物：重开引擎并重播 idle 视觉。</summary>
    public void ReselectPet(string petId)
    {
        if (string.IsNullOrEmpty(petId)) petId = DefaultPetId;
        _engineReady = EngineSurface.Start(petId);
        PlaceholderBadge.Visibility = _engineReady ? Visibility.Collapsed : Visibility.Visible;
        SetState(PetState.Idle);
    }

    public void SetPlacementMode(bool enabled)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => SetPlacementMode(enabled));
            return;
        }
        // Repeated calls with the same value return here, so opacity, background and capture are
        // not reapplied.
        if (_placementMode == enabled) return;
        _placementMode = enabled;

        // Reset any in-flight drag when toggling — leaving the user mid-pan
        // would otherwise produce a tiny left-over offset on next press.
        if (!enabled)
        {
            _lastDragPointOnScreen = null;
            ReleaseMouseCapture();
        }

        // This must run after _placementMode is updated, because ApplyClickThrough reads the field
        // to decide which bit to set.
        ApplyClickThrough();

        // 60% alpha while placing so the user can see what
        // they're dragging.
        Opacity = enabled ? 0.6 : 1.0;

        // While editing we paint a near-invisible background so WPF can
        // hit-test the whole window surface — without an opaque pixel
        // here every click would fall through to the desktop because
        // Background="Transparent" is excluded from HitTest.
        RootGrid.Background = enabled
            ? new SolidColorBrush(Color.FromArgb(1, 0, 0, 0))
            : Brushes.Transparent;

        // The explicit "确认宠物位置" button only shows while editing,
        // so the user has a clear way to exit. Hidden otherwise to keep
        // the default visual a bare pet sprite.
        ConfirmPlacementButton.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnConfirmPlacementClick(object sender, RoutedEventArgs e)
    {
        PetPlacementStore.Shared.SetPlacementMode(false);
    }

    /// <summary>布局反馈：用引擎上报的形象边界把「正在听写」小字重新定位，
    /// 避免透明 padding 吃掉间距让小字压在形象头顶。</summary>
    private void OnPetContentBoundsChanged(Rect boundsInSurface)
    {
        // Bounds may be reported off the UI thread, so placement is posted to the dispatcher. Any
        // transform failure, such as a surface not yet in the visual tree, is swallowed and the
        // dots keep their last margin.
        Dispatcher.BeginInvoke(() =>
        {
            try
            {
                var surfaceTopRight = EngineSurface
                    .TransformToVisual(RootGrid)
                    .Transform(new Point(boundsInSurface.Right, boundsInSurface.Top));
                var size = PetListeningDotsView.ContentSize;
                // This centres the dots on the content's top-right corner and sits them 2 units
                // above it. For example, a corner at (150, 40) with a 30x12 label gives a margin
                // of (135, 26).
                var left = surfaceTopRight.X - size.Width / 2;
                var top = surfaceTopRight.Y - size.Height - 2;
                ListeningDots.Margin = new Thickness(left, top, 0, 0);
            }
            catch { }
        });
    }

    /// <summary>「正在听写…」四点小字显隐（push-to-talk 期间显示）。</summary>
    public void SetListeningDotsVisible(bool visible)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => SetListeningDotsVisible(visible));
            return;
        }
        ListeningDots.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ApplyClickThrough()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero) return;

        int existing = GetWindowLong(hwnd, GwlExStyle);
        // Only the WS_EX_TRANSPARENT bit (0x20) is flipped; every other extended style bit is
        // written back unchanged.
        int updated = _placementMode
            ? (existing & ~WsExTransparent)      // accept clicks → drag
            : (existing | WsExTransparent);      // pass clicks through
        // This skips the Win32 write when the bit already matches.
        if (updated != existing)
            SetWindowLong(hwnd, GwlExStyle, updated);
    }

    /// <summary>
    /// Current pet window rect in screen coordinates (device-independent units).
    /// </summary>
    public Rect PetRect => new(
        Left,
        Top,
        ActualWidth  > 0 ? ActualWidth  : Width,
        ActualHeight > 0 ? ActualHeight : Height);

    /// <summary>
    /// Public state setter. Drives the engine's visual mode (and the
    /// success event when celebrating); without an engine the placeholder
    /// badge text reflects the state instead.
    /// </summary>
    public void SetState(PetState state)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => SetState(state));
            return;
        }

        // 驱动吉祥物程序化动画。
        // listening/processing 显式设视觉模式；解除交给 event 过渡（dictate.done/error/cancelled）。
        var engine = EngineSurface.Engine;
        // A null mode is still passed to the engine for Idle and Celebrating. Clearing
        // listening/processing is left to event transitions.
        engine?.PetVisualMode(VisualModeFor(state));
        if (state == PetState.Celebrating)
            engine?.Event("commit.success");

        // 引擎可用时形象由动画驱动，占位徽标收起；占位态仍显徽标文本兜底
        PlaceholderBadge.Visibility = _engineReady ? Visibility.Collapsed : Visibility.Visible;
        // Placeholder text is only updated when there is no engine; otherwise the badge stays
        // collapsed.
        if (!_engineReady) PlaceholderText.Text = PlaceholderTextFor(state);
    }

    /// <summary>状态机 PetState → 吉祥物视觉模式（null=跟事件/idle）。</summary>
    private static string? VisualModeFor(PetState state) => state switch
    {
        PetState.Recording => "listening",                      // 录音 → 竖耳倾听
        PetState.Preparing or PetState.Thinking => "processing", // 准备/思考 → 跑动思考环
        _ => null                                               // Idle/Celebrating → 走事件/idle
    };

    private void PositionAtDesktopBottomCenter()
    {
        var workArea = SystemParameters.WorkArea;
        // Max(0, …) pins the window to the left edge when it is wider than the work area. A
        // 1920-wide area and a 220 window give Left = 850.
        Left = workArea.Left + Math.Max(0, (workArea.Width - Width) / 2);
        // The window sits 8 units above the taskbar-free bottom but never above the work area top.
        Top = Math.Max(workArea.Top, workArea.Bottom - Height - 8);
    }

    private static string PlaceholderTextFor(PetState state) => state switch
    {
        PetState.Preparing => "PREP",
        PetState.Recording => "REC",
        PetState.Thinking => "THINK",
        PetState.Celebrating => "YAY",
        _ => "IDLE",
    };

    private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _lastDragPointOnScreen = PointToScreen(e.GetPosition(this));
        CaptureMouse();
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        // Moves without a recorded press or with the button released are ignored. A move that
        // arrives after a missed button-up is dropped here.
        if (_lastDragPointOnScreen is not Point last || e.LeftButton != MouseButtonState.Pressed)
            return;

        // Translate by the screen-space delta since the last tick. Relative
        // positioning keeps the window from teleporting to the cursor when
        // the user grabs it from a non-origin offset.
        var current = PointToScreen(e.GetPosition(this));
        var dx = current.X - last.X;
        var dy = current.Y - last.Y;
        Left += dx;
        Top += dy;
        // The anchor is reset every tick so deltas never accumulate. Each step uses only the
        // movement since the previous event.
        _lastDragPointOnScreen = current;
    }

    private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _lastDragPointOnScreen = null;
        ReleaseMouseCapture();
    }

    #region P/Invoke

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLong", SetLastError = true)]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLong", SetLastError = true)]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

    #endregion
}
