using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PeldeNor.Localization;

namespace PeldeNor.Shared;

/// <summary>
/// A settings section card: a heading pair over its content. With Section set (for example
/// "perm") the heading comes from the "settings.{Section}.section" / ".desc" texts and follows
/// the UI language; otherwise Title and Subtitle are shown as given.
/// </summary>
public class SurfaceSectionCard : ContentControl, ISurfaceSectionable
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(SurfaceSectionCard), new PropertyMetadata(""));

    public static readonly DependencyProperty SubtitleProperty =
        DependencyProperty.Register(nameof(Subtitle), typeof(string), typeof(SurfaceSectionCard), new PropertyMetadata(""));

    private string? _section;

    public SurfaceSectionCard()
    {
        Template = BuildTemplate();
        AppL10n.PreferredChanged += () => Dispatcher.BeginInvoke(ApplySectionTexts);
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Subtitle
    {
        get => (string)GetValue(SubtitleProperty);
        set => SetValue(SubtitleProperty, value);
    }

    public string? Section
    {
        get => _section;
        set { _section = value; ApplySectionTexts(); }
    }

    private void ApplySectionTexts()
    {
        if (string.IsNullOrEmpty(_section)) return;
        Title = AppL10n.Tr($"settings.{_section}.section");
        Subtitle = AppL10n.Tr($"settings.{_section}.desc");
    }

    private static ControlTemplate BuildTemplate()
    {
        var title = new FrameworkElementFactory(typeof(TextBlock));
        title.SetValue(TextBlock.TextProperty, new TemplateBindingExtension(TitleProperty));
        title.SetValue(TextBlock.FontSizeProperty, 16.0);
        title.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        title.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(DesktopSurfacePalette.TextPrimary));

        var subtitle = new FrameworkElementFactory(typeof(TextBlock));
        subtitle.SetValue(TextBlock.TextProperty, new TemplateBindingExtension(SubtitleProperty));
        subtitle.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        subtitle.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(DesktopSurfacePalette.TextSecondary));
        subtitle.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 2, 0, 12));

        var stack = new FrameworkElementFactory(typeof(StackPanel));
        stack.AppendChild(title);
        stack.AppendChild(subtitle);
        stack.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));

        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(14));
        border.SetValue(Border.BackgroundProperty, new SolidColorBrush(DesktopSurfacePalette.PanelRaised));
        border.SetValue(Border.BorderBrushProperty, new SolidColorBrush(DesktopSurfacePalette.Border));
        border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        border.SetValue(Border.PaddingProperty, new Thickness(18));
        border.AppendChild(stack);

        return new ControlTemplate(typeof(SurfaceSectionCard)) { VisualTree = border };
    }
}
