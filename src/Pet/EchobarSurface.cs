/*
 * A WPF element that hosts a "pet" engine with a 72x72 logical viewport. Start replaces any
 * earlier engine, selects the pet and starts a 16 ms render-priority timer. Each tick advances the
 * engine by elapsed time, capped at 200 ms, stores its command list and invalidates the element.
 * OnRender replays the stored list through EchobarCanvasRenderer into a DrawingGroup, scales it to
 * the element size, and raises ContentBoundsChanged when the bounds move more than 1 px. Stop
 * drops the timer and engine and clears the commands, so the next render draws nothing.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using PeldeNor.Util;

namespace PeldeNor.Pet;

/// <summary>
/// 桌宠 WPF 渲染表面（FrameworkElement + DispatcherTimer 16ms 帧循环）。
///
/// - viewport 固定 72x72 逻辑像素；实际渲染尺寸 = ActualWidth × ActualHeight，
///   整体 ScaleTransform 缩放适配
/// - 每帧 = Engine.Tick(dt) → 取 cmds → InvalidateVisual 重绘
/// - OnRender 把命令画进 DrawingGroup，再按缩放画到 dc
/// </summary>
public sealed class EchobarSurface : FrameworkElement
{
    /// <summary>逻辑坐标 viewport。</summary>
    private const int Viewport = 72;

    private EchobarEngine? _engine;
    private DispatcherTimer? _timer;
    private DateTime _lastTick;

    /// <summary>引擎已创建且存活。</summary>
    public bool IsEngineReady => _engine is not null && _engine.IsAlive;
    private EchoCmd[] _cmds = Array.Empty<EchoCmd>();
    private Rect _lastContentBounds = Rect.Empty;

    public EchobarSurface()
    {
        // Aliased 关掉边缘抗锯齿 → 命令坐标 1:1 落屏幕像素（消边界 1px 模糊）
        RenderOptions.SetEdgeMode(this, System.Windows.Media.EdgeMode.Aliased);
    }

    public bool Start(string petId)
    {
        // Tears down any earlier timer and engine, so calling Start again leaves only one of each
        // running.
        Stop();
        _engine = EchobarEngine.Create("pet", Viewport, Viewport);
        if (_engine is null) return false;
        // An unknown pet id is only logged; Start still returns true.
        if (!_engine.PetSelect(petId))
        {
            // 未知 id → 引擎显示默认骨架；记一笔便于诊断
            PeldeNor.Util.Logger.Warn($"echobar_pet_select_unknown_id id={petId} · 引擎不认此 id(内置只 penguin/shiba/baobao)→ 显默认骨架");
        }

        // Sets the baseline so the first frame's dt measures the time since Start.
        _lastTick = DateTime.UtcNow;
        _timer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(16), // 约 60fps
        };
        _timer.Tick += OnFrame;
        _timer.Start();
        return true;
    }

    public void Stop()
    {
        if (_timer is not null)
        {
            _timer.Stop();
            _timer.Tick -= OnFrame;
            _timer = null;
        }
        _engine?.Dispose();
        _engine = null;
        _cmds = Array.Empty<EchoCmd>();
        InvalidateVisual();
    }

    /// <summary>引擎引用（未启动时为 null）。</summary>
    internal EchobarEngine? Engine => _engine;

    private void OnFrame(object? sender, EventArgs e)
    {
        if (_engine is null || !_engine.IsAlive) return;
        var now = DateTime.UtcNow;
        double dt = (now - _lastTick).TotalMilliseconds;
        _lastTick = now;
        // clamp dt: 长停顿后的 catch-up 跳帧炸移动
        _engine.Tick(Math.Min(dt, 200));
        _cmds = _engine.Render();
        InvalidateVisual();
    }

    // ---- 渲染 ----

    /// <summary>内容像素 bounds（已按缩放换算）变化超过 1px 时触发。</summary>
    public event Action<Rect>? ContentBoundsChanged;

    protected override void OnRender(System.Windows.Media.DrawingContext dc)
    {
        base.OnRender(dc);
        if (_engine is null || !_engine.IsAlive) return;
        // Falls back to Width/Height before layout has run. A NaN or non-positive size draws
        // nothing.
        double w = ActualWidth > 0 ? ActualWidth : Width;
        double h = ActualHeight > 0 ? ActualHeight : Height;
        if (double.IsNaN(w) || w <= 0 || double.IsNaN(h) || h <= 0) return;

        var drawingGroup = new System.Windows.Media.DrawingGroup();
        using (var ctx = drawingGroup.Open())
        {
            EchobarCanvasRenderer.Execute(ctx, _cmds);
        }

        // 整体 scale（原点 0,0）把 viewport 缩放到实际尺寸
        double scaleX = w / Viewport;
        double scaleY = h / Viewport;
        dc.PushTransform(new System.Windows.Media.ScaleTransform(scaleX, scaleY));
        dc.DrawDrawing(drawingGroup);
        dc.Pop();

        // Empty content never raises the event. Bounds are in viewport units, and multiplying by
        // the scale converts them to element units.
        if (!drawingGroup.Bounds.IsEmpty)
        {
            var contentBounds = new Rect(
                drawingGroup.Bounds.X * scaleX,
                drawingGroup.Bounds.Y * scaleY,
                drawingGroup.Bounds.Width * scaleX,
                drawingGroup.Bounds.Height * scaleY);
            // _lastContentBounds starts as Rect.Empty, whose X is infinite, so the first non-empty
            // bounds always differ by more than 1 and fire the event.
            if (Math.Abs(contentBounds.X - _lastContentBounds.X) > 1 ||
                Math.Abs(contentBounds.Y - _lastContentBounds.Y) > 1 ||
                Math.Abs(contentBounds.Width - _lastContentBounds.Width) > 1 ||
                Math.Abs(contentBounds.Height - _lastContentBounds.Height) > 1)
            {
                _lastContentBounds = contentBounds;
                ContentBoundsChanged?.Invoke(contentBounds);
            }
        }
    }
}
