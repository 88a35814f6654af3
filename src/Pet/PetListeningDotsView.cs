/*
 * Draws three 7-pixel black squares, each with a centered 3-pixel white square, laid out in a row.
 * A dispatcher timer fills them in cumulatively: one, then two, then three, then back to one, with
 * a step every 0.4 seconds. The timer runs only between the control's Loaded and Unloaded events.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace PeldeNor.Pet;

/// <summary>
/// Displays three black dots with white centers that appear one after another in a repeating cycle.
/// </summary>
public sealed class PetListeningDotsView : UserControl
{
    /// <summary>
    /// 29×9 follows from the layout: three 7-pixel dots, two 3-pixel gaps and a 1-pixel margin on
    /// each side give 21 + 6 + 2 = 29 wide, and 7 + 2 = 9 high.
    /// </summary>
    public static readonly Size ContentSize = new(29, 9);

    private const double TickIntervalSeconds = 0.4;

    /// <summary>
    /// Ranges from 0 to 2. It is the index of the last dot shown, and it is not reset on Unload, so
    /// a reloaded view resumes where it stopped.
    /// </summary>
    private int _phase;
    private const double DotOuter = 7;
    private const double DotInner = 3;
    private const double DotSpacing = 3;

    private readonly Rectangle[] _outerDots = new Rectangle[3];
    private readonly Rectangle[] _innerDots = new Rectangle[3];
    private readonly DispatcherTimer _timer;

    public PetListeningDotsView()
    {
        Width = ContentSize.Width;
        Height = ContentSize.Height;
        Background = Brushes.Transparent;

        var stack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(1, 1, 1, 1),
            Background = Brushes.Transparent
        };

        // The first dot gets no left margin, so only the two gaps between dots add spacing.
        for (var i = 0; i < 3; i++)
        {
            var grid = new Grid
            {
                Width = DotOuter,
                Height = DotOuter,
                Margin = new Thickness(i == 0 ? 0 : DotSpacing, 0, 0, 0)
            };

            var outer = new Rectangle { Width = DotOuter, Height = DotOuter, Fill = Brushes.Black };
            // Centering a 3-pixel square inside a 7-pixel one leaves a 2-pixel black ring on each
            // side.
            var inner = new Rectangle { Width = DotInner, Height = DotInner, Fill = Brushes.White };
            inner.HorizontalAlignment = HorizontalAlignment.Center;
            inner.VerticalAlignment = VerticalAlignment.Center;

            _outerDots[i] = outer;
            _innerDots[i] = inner;

            grid.Children.Add(outer);
            grid.Children.Add(inner);
            stack.Children.Add(grid);
        }

        Content = stack;

        _timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(TickIntervalSeconds)
        };
        _timer.Tick += OnTick;

        Loaded += (_, _) =>
        {
            // Applies the current phase before the first tick, so the view does not show all dots
            // until 0.4 seconds have passed.
            UpdatePhaseVisibility();
            _timer.Start();
        };

        Unloaded += (_, _) => _timer.Stop();
    }

    private void OnTick(object? sender, EventArgs e)
    {
        _phase = (_phase + 1) % 3;
        UpdatePhaseVisibility();
    }

    private void UpdatePhaseVisibility()
    {
        for (var i = 0; i < 3; i++)
        {
            // With phase 1, dots 0 and 1 are drawn and dot 2 is not. Opacity is used instead of
            // Visibility, so the hidden dots keep their layout space and the row never changes
            // width.
            var visible = i <= _phase;
            _outerDots[i].Opacity = visible ? 1 : 0;
            _innerDots[i].Opacity = visible ? 1 : 0;
        }
    }
}
