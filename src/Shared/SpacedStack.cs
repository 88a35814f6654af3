/*
 * A StackPanel that puts gaps between its children by setting each child's margin just before
 * layout measures them.
 */
using System.Windows;
using System.Windows.Controls;

namespace PeldeNor.Shared;

/// <summary>
/// StackPanel that adds <see cref="Spacing"/> gaps between children (WPF StackPanel has no Spacing in .NET 8).
/// </summary>
public class SpacedStack : StackPanel
{
    public double Spacing { get; set; }

    /// <summary>
    /// Any existing margin on a child is replaced. For example, three horizontal children with
    /// Spacing 10 get right margins of 10, 10 and 0. Non-FrameworkElement children are skipped but
    /// still count toward finding the last child. A Spacing of 0 or less leaves margins as they
    /// are.
    /// </summary>
    protected override Size MeasureOverride(Size constraint)
    {
        if (Spacing > 0)
        {
            var count = InternalChildren.Count;
            for (var i = 0; i < count; i++)
            {
                if (InternalChildren[i] is not FrameworkElement fe)
                {
                    continue;
                }

                var isLast = i == count - 1;
                fe.Margin = Orientation == Orientation.Vertical
                    ? new Thickness(0, 0, 0, isLast ? 0 : Spacing)
                    : new Thickness(0, 0, isLast ? 0 : Spacing, 0);
            }
        }

        return base.MeasureOverride(constraint);
    }
}
