/*
 * Shows a small countdown panel beside the pet while the coordinator reports a countdown value and
 * the pet is visible. It subscribes to the coordinator and the visibility store in its
 * constructor. The bridge feeds it the owner window and every change to the pet rectangle. The
 * panel window is created lazily once, hidden rather than closed between countdowns, and placed by
 * CalculateFrame inside the work area of the monitor nearest the pet.
 */
namespace PeldeNor.Pet;

using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using PeldeNor.Dictation;
using PeldeNor.Util;

public sealed class PetRecordingCountdownManager : IDisposable
{
    private readonly RecordingMaxDurationCoordinator _coordinator;
    private readonly PetVisibilityStore _visibilityStore;
    private Window? _countdownWindow;
    private RecordingCountdownView? _countdownView;
    private Window? _ownerWindow;
    /// <summary>
    /// Rect.Empty until the bridge reports a rectangle. In that case the panel is placed near the
    /// bottom-right corner of the primary work area.
    /// </summary>
    private Rect _petRect = Rect.Empty;

    public PetRecordingCountdownManager(
        RecordingMaxDurationCoordinator coordinator,
        PetVisibilityStore? visibilityStore = null)
    {
        _coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
        _visibilityStore = visibilityStore ?? PetVisibilityStore.Shared;
        _coordinator.PropertyChanged += OnCoordinatorPropertyChanged;
        _visibilityStore.PropertyChanged += OnVisibilityChanged;
    }

    public void UpdatePetRect(Rect petRect)
    {
        _petRect = petRect;
        // Only a visible panel moves now. A hidden panel uses the stored rectangle at its next
        // Show.
        RepositionIfVisible("pet_moved");
    }

    public void SetOwner(Window ownerWindow)
    {
        // Takes effect only if it runs before EnsureWindow first creates the panel window.
        _ownerWindow = ownerWindow;
    }

    private void OnCoordinatorPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(RecordingMaxDurationCoordinator.RecordingCountdownSeconds))
        {
            ApplyCountdownSeconds(_coordinator.RecordingCountdownSeconds);
        }
    }

    private void OnVisibilityChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(PetVisibilityStore.IsPetVisible))
        {
            return;
        }

        if (_visibilityStore.IsPetVisible)
        {
            // Reapplying the current value brings the panel back if a countdown is still running
            // when the pet becomes visible again.
            ApplyCountdownSeconds(_coordinator.RecordingCountdownSeconds);
        }
        else
        {
            Hide("pet_hidden");
        }
    }

    private void ApplyCountdownSeconds(int? seconds)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(() => ApplyCountdownSeconds(seconds));
            return;
        }

        if (!_visibilityStore.IsPetVisible || seconds is null)
        {
            // When the value is null the reason is "countdown_hidden", even if the pet is hidden
            // as well.
            Hide(seconds is null ? "countdown_hidden" : "pet_hidden");
            return;
        }

        Show(seconds.Value, "countdown_visible");
    }

    private void Show(int seconds, string reason)
    {
        var window = EnsureWindow();
        // The seconds are set before repositioning and showing, so the panel never appears with a
        // stale value.
        _countdownView!.SetSeconds(seconds);
        RepositionWindow(window);

        if (!window.IsVisible)
        {
            window.Show();
        }

        Logger.Info(
            $"pet_recording_countdown_show reason={reason} seconds={seconds} " +
            $"x={(int)window.Left} y={(int)window.Top}");
    }

    private void Hide(string reason)
    {
        // Hides and logs only when the panel is actually visible, so repeated hides are silent.
        if (_countdownWindow is not null && _countdownWindow.IsVisible)
        {
            _countdownWindow.Hide();
            Logger.Info($"pet_recording_countdown_hide reason={reason}");
        }
    }

    private Window EnsureWindow()
    {
        if (_countdownWindow is not null)
        {
            return _countdownWindow;
        }

        var contentSize = RecordingCountdownView.ContentSize;
        _countdownView = new RecordingCountdownView();
        // Borderless, transparent, topmost, never activated or focused, and ignoring hit tests, so
        // showing it neither takes focus nor intercepts clicks.
        _countdownWindow = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = System.Windows.Media.Brushes.Transparent,
            Topmost = true,
            ShowActivated = false,
            ShowInTaskbar = false,
            ResizeMode = ResizeMode.NoResize,
            Width = contentSize.Width,
            Height = contentSize.Height,
            Content = _countdownView,
            Focusable = false,
            IsHitTestVisible = false
        };

        if (_ownerWindow is not null)
        {
            // An owned window stays above its owner and closes with it.
            _countdownWindow.Owner = _ownerWindow;
        }

        return _countdownWindow;
    }

    private void RepositionIfVisible(string reason)
    {
        if (_countdownWindow is null || !_countdownWindow.IsVisible)
        {
            return;
        }

        RepositionWindow(_countdownWindow);
        Logger.Info(
            $"pet_recording_countdown_reposition reason={reason} " +
            $"x={(int)_countdownWindow.Left} y={(int)_countdownWindow.Top}");
    }

    private void RepositionWindow(Window window)
    {
        var frame = CalculateFrame(
            _petRect,
            RecordingCountdownView.ContentSize,
            CurrentVisibleFrameForPet(_petRect));

        window.Left = frame.Left;
        window.Top = frame.Top;
        window.Width = frame.Width;
        window.Height = frame.Height;
    }

    private static Rect CurrentVisibleFrameForPet(Rect petRect)
    {
        if (petRect.IsEmpty)
        {
            return SystemParameters.WorkArea;
        }

        if (TryGetMonitorWorkArea(petRect, out var workArea))
        {
            return workArea;
        }

        return new Rect(
            SystemParameters.VirtualScreenLeft,
            SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth,
            SystemParameters.VirtualScreenHeight);
    }

    internal static Rect CalculateFrame(Rect petRect, Size panelSize, Rect visibleFrame)
    {
        var anchorRect = petRect.IsEmpty
            ? new Rect(
                Math.Max(visibleFrame.Left, visibleFrame.Right - 80 - 24),
                Math.Max(visibleFrame.Top, visibleFrame.Bottom - 80 - 24),
                80,
                80)
            : petRect;
        var rightXPosition = anchorRect.Right + 4;
        var leftXPosition = anchorRect.Left - 4 - panelSize.Width;
        double xPosition;
        // Prefers a spot 4 pixels to the right of the anchor, then 4 pixels to its left, and
        // otherwise right-aligns the panel to the frame. For example, with frame 0–1920, pet
        // (1800, 500, 80×80) and a 40×20 panel, the right side gives 1884 + 40 = 1924 > 1920. The
        // left side gives 1800 − 4 − 40 = 1756, which fits, so x = 1756.
        if (rightXPosition + panelSize.Width <= visibleFrame.Right)
        {
            xPosition = rightXPosition;
        }
        else if (leftXPosition >= visibleFrame.Left)
        {
            xPosition = leftXPosition;
        }
        else
        {
            xPosition = Math.Max(visibleFrame.Left, visibleFrame.Right - panelSize.Width);
        }

        // Centers the panel vertically on the anchor, keeps it 4 pixels above the frame's bottom,
        // and lets the frame's top win if the two conflict. With the example above, y = 500 + (80
        // − 20) / 2 = 530, which is within both limits.
        var yPosition = Math.Max(
            visibleFrame.Top,
            Math.Min(
                anchorRect.Top + ((anchorRect.Height - panelSize.Height) / 2),
                visibleFrame.Bottom - panelSize.Height - 4));

        return new Rect(xPosition, yPosition, panelSize.Width, panelSize.Height);
    }

    public void Dispose()
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Marshalled because the panel window must be closed on the thread that owns it.
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(Dispose);
            return;
        }

        _coordinator.PropertyChanged -= OnCoordinatorPropertyChanged;
        _visibilityStore.PropertyChanged -= OnVisibilityChanged;
        _countdownWindow?.Close();
        _countdownWindow = null;
        _countdownView = null;
        _ownerWindow = null;
    }

    private static bool TryGetMonitorWorkArea(Rect petRect, out Rect workArea)
    {
        workArea = Rect.Empty;
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        var nativeRect = new NativeRect
        {
            Left = (int)Math.Floor(petRect.Left),
            Top = (int)Math.Floor(petRect.Top),
            Right = (int)Math.Ceiling(petRect.Right),
            Bottom = (int)Math.Ceiling(petRect.Bottom)
        };

        // Asks for the nearest monitor, so a pet dragged partly or fully off-screen still resolves
        // to a monitor.
        var monitor = MonitorFromRect(ref nativeRect, MonitorDefaultToNearest);
        if (monitor == IntPtr.Zero)
        {
            return false;
        }

        var info = new MonitorInfo
        {
            Size = Marshal.SizeOf<MonitorInfo>()
        };

        if (!GetMonitorInfo(monitor, ref info))
        {
            return false;
        }

        workArea = new Rect(
            info.Work.Left,
            info.Work.Top,
            Math.Max(0, info.Work.Right - info.Work.Left),
            Math.Max(0, info.Work.Bottom - info.Work.Top));
        return !workArea.IsEmpty;
    }

    /// <summary>
    /// Selects the nearest monitor when the rectangle does not intersect any monitor.
    /// </summary>
    private const uint MonitorDefaultToNearest = 2;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct MonitorInfo
    {
        public int Size;
        public NativeRect Monitor;
        public NativeRect Work;
        public uint Flags;
    }

    /// <summary>
    /// Four 32-bit edges in the native rectangle order: left, top, right, bottom.
    /// </summary>
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr MonitorFromRect(ref NativeRect rect, uint flags);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo monitorInfo);
}
