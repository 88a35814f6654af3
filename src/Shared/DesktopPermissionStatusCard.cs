/*
 * Shows a permission's title, its status line and an optional action button in one bordered card.
 * The card's glyph and colors depend on Granted. All five dependency properties share one change
 * callback that calls UpdateContent. That method builds a fresh Border, rows and labels each time
 * and replaces Content, so no element survives from one update to the next. The constructor must
 * build once because default values raise no change callback. Setting several properties in a row
 * rebuilds the card once per property.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PeldeNor.Shared;

/// <summary>
/// Status card rebuilt from scratch on any change to Title, StatusText, Granted, ActionTitle or
/// ActionCommand.
/// </summary>
public class DesktopPermissionStatusCard : UserControl
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(
            nameof(Title),
            typeof(string),
            typeof(DesktopPermissionStatusCard),
            new PropertyMetadata(null, OnPropertyChanged));

    public static readonly DependencyProperty StatusTextProperty =
        DependencyProperty.Register(
            nameof(StatusText),
            typeof(string),
            typeof(DesktopPermissionStatusCard),
            new PropertyMetadata(null, OnPropertyChanged));

    public static readonly DependencyProperty GrantedProperty =
        DependencyProperty.Register(
            nameof(Granted),
            typeof(bool),
            typeof(DesktopPermissionStatusCard),
            new PropertyMetadata(false, OnPropertyChanged));

    public static readonly DependencyProperty ActionTitleProperty =
        DependencyProperty.Register(
            nameof(ActionTitle),
            typeof(string),
            typeof(DesktopPermissionStatusCard),
            new PropertyMetadata(null, OnPropertyChanged));

    /// <summary>
    /// A new ActionCommand triggers a rebuild, so the button always carries the current command.
    /// </summary>
    public static readonly DependencyProperty ActionCommandProperty =
        DependencyProperty.Register(
            nameof(ActionCommand),
            typeof(ICommand),
            typeof(DesktopPermissionStatusCard),
            new PropertyMetadata(null, OnPropertyChanged));

    public string? Title
    {
        get => (string?)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string? StatusText
    {
        get => (string?)GetValue(StatusTextProperty);
        set => SetValue(StatusTextProperty, value);
    }

    public bool Granted
    {
        get => (bool)GetValue(GrantedProperty);
        set => SetValue(GrantedProperty, value);
    }

    public string? ActionTitle
    {
        get => (string?)GetValue(ActionTitleProperty);
        set => SetValue(ActionTitleProperty, value);
    }

    public ICommand? ActionCommand
    {
        get => (ICommand?)GetValue(ActionCommandProperty);
        set => SetValue(ActionCommandProperty, value);
    }

    public DesktopPermissionStatusCard()
    {
        InitializeContent();
    }

    /// <summary>
    /// Shared by Title, StatusText, Granted, ActionTitle and ActionCommand. Any one of them
    /// changing rebuilds the whole card.
    /// </summary>
    private static void OnPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is DesktopPermissionStatusCard card)
        {
            card.UpdateContent();
        }
    }

    private void InitializeContent()
    {
        UpdateContent();
    }

    private void UpdateContent()
    {
        // When access is granted, the border uses the neutral Border color. Otherwise it uses the
        // Warning RGB at 0.55 alpha, which Rgba rounds to an alpha byte of 140, so the frame
        // matches the glyph color.
        var borderColor = Granted
            ? DesktopSurfacePalette.Border
            : DesktopSurfacePalette.Rgba(255, 201, 87, 0.55);

        var card = new Border
        {
            CornerRadius = new CornerRadius(16),
            Background = Brush(DesktopSurfacePalette.PanelMuted),
            BorderBrush = Brush(borderColor),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(16)
        };

        var row = new SpacedStack
        {
            Orientation = Orientation.Horizontal,
            Spacing = 14
        };

        // The glyph and its color are chosen together from Granted: a Positive check mark, or a
        // Warning sign when access is not granted.
        var statusColor = Granted ? DesktopSurfacePalette.Positive : DesktopSurfacePalette.Warning;
        var statusGlyph = Granted ? "✓" : "⚠";

        var glyphBlock = new TextBlock
        {
            Text = statusGlyph,
            Foreground = Brush(statusColor),
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Top
        };

        var infoStack = new SpacedStack
        {
            Orientation = Orientation.Vertical,
            Spacing = 4
        };

        var titleLabel = new TextBlock
        {
            Text = Title,
            Foreground = Brush(DesktopSurfacePalette.TextPrimary),
            TextWrapping = TextWrapping.Wrap
        };
        // The Ui token is read at build time: CnFont at 14 pt, regular weight. A later switch of
        // font mode only shows after the next rebuild.
        titleLabel.FontFamily = PixelType.Ui.Family;
        titleLabel.FontSize = PixelType.Ui.SizePt;
        titleLabel.FontWeight = PixelType.Ui.Weight;

        var statusLabel = new TextBlock
        {
            Text = StatusText,
            Foreground = Brush(DesktopSurfacePalette.TextSecondary),
            TextWrapping = TextWrapping.Wrap
        };
        statusLabel.FontFamily = PixelType.Ui.Family;
        statusLabel.FontSize = PixelType.Ui.SizePt;
        statusLabel.FontWeight = PixelType.Ui.Weight;

        infoStack.Children.Add(titleLabel);
        infoStack.Children.Add(statusLabel);

        row.Children.Add(glyphBlock);
        row.Children.Add(infoStack);

        var spacer = new FrameworkElement { HorizontalAlignment = HorizontalAlignment.Stretch };
        row.Children.Add(spacer);

        // The button appears only when ActionTitle is non-null and non-empty. An ActionCommand
        // with no title shows no button. A title with a null command still shows a button, but
        // clicking it runs nothing.
        if (!string.IsNullOrEmpty(ActionTitle))
        {
            // The button gets the ActionCommand value as it is at build time. Assigning a new
            // command triggers a rebuild, so the button is replaced rather than updated.
            var actionButton = new Button
            {
                Content = ActionTitle,
                Command = ActionCommand,
                MinWidth = 92,
                Height = 32
            };
            actionButton.FontFamily = PixelType.Ui.Family;
            actionButton.FontSize = PixelType.Ui.SizePt;
            actionButton.FontWeight = PixelType.Ui.Weight;
            actionButton.Foreground = Brush(DesktopSurfacePalette.Accent);
            actionButton.Background = Brush(DesktopSurfacePalette.PanelMuted);
            actionButton.BorderBrush = Brush(DesktopSurfacePalette.BorderMedium);
            actionButton.BorderThickness = new Thickness(1);

            row.Children.Add(actionButton);
        }

        card.Child = row;
        Content = card;
    }

    /// <summary>
    /// Each call creates a separate frozen brush. Nothing is cached between rebuilds.
    /// </summary>
    private static SolidColorBrush Brush(Color c)
    {
        var brush = new SolidColorBrush(c);
        brush.Freeze();
        return brush;
    }
}
