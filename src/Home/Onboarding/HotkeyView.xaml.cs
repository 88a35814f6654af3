/*
 * Renders the onboarding hotkey step. It builds one large card for each featured modifier trigger
 * option and a row of smaller chips for the other options, all in code. Each card and chip carries
 * its option in Tag and shares one click handler. The selected option lives in
 * ModifierTriggerOptionStore, not in this view, and each build compares RawValue against it to
 * pick the selected styling. A click writes the store and then rebuilds the cards, the chips and
 * the demo sentence, so every highlight follows the new selection. Back and Next pass navigation
 * to OnboardingCoordinator.Shared.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using PeldeNor.Globe;
using PeldeNor.Localization;
using PeldeNor.Shared;

namespace PeldeNor.Home.Onboarding;

public partial class HotkeyView : UserControl
{
    /// <summary>
    /// Palette brushes created once and reused by every card, chip and keycap built below.
    /// </summary>
    private static readonly SolidColorBrush BgCard1 = new(Color.FromRgb(0x10, 0x1B, 0x31));
    private static readonly SolidColorBrush BgCard2 = new(Color.FromRgb(0x17, 0x24, 0x3C));
    private static readonly SolidColorBrush BgCard3 = new(Color.FromRgb(0x1E, 0x2F, 0x4C));
    private static readonly SolidColorBrush TextPrimary = new(Color.FromRgb(0xE8, 0xF0, 0xFC));
    private static readonly SolidColorBrush TextSecondary = new(Color.FromRgb(0xA8, 0xB8, 0xCF));
    private static readonly SolidColorBrush BrandCyan = new(Color.FromRgb(0x12, 0xE6, 0xF0));
    private static readonly SolidColorBrush BgPage = new(Color.FromRgb(0x06, 0x0A, 0x14));
    private static readonly SolidColorBrush BorderSoft = new(Color.FromArgb(0x1A, 0x82, 0xAA, 0xDC));
    private static readonly SolidColorBrush Border16 = new(Color.FromArgb(0x29, 0x82, 0xAA, 0xDC));
    private static readonly SolidColorBrush BrandCyanEdge = new(Color.FromArgb(0x6B, 0x12, 0xE6, 0xF0));

    /// <summary>
    /// Options shown as full cards. BuildMoreChips leaves out exactly these by RawValue, so an
    /// option appears either as a card or as a chip, never both.
    /// </summary>
    private static readonly IReadOnlyList<ModifierTriggerOption> Featured =
    [
        ModifierTriggerOption.ControlEither,
    ];

    /// <summary>
    /// Whether the extra-options scroll area is expanded. It starts false and is flipped only by
    /// MoreToggleButton_Click.
    /// </summary>
    private bool _showMoreOptions;

    private static FontFamily ZpixFont => PixelType.CnFont;
    private static FontFamily MonoFont => PixelType.NumFont;

    public HotkeyView()
    {
        // InitializeComponent must run first, because the named XAML elements assigned below are
        // null until it does.
        InitializeComponent();
        EyebrowText.Text = AppL10n.Tr("onboard.s3.eyebrow");
        TitleText.Text = AppL10n.Tr("onboard.s3.title");
        SubtitleText.Text = AppL10n.Tr("onboard.s3.windows.subtitle");
        NextText.Text = AppL10n.Tr("onboard.s3.next");
        BackText.Text = AppL10n.Tr("onboard.windows.back");
        MoreLabel.Text = "更多选项";
        // Only the featured cards are built here; the chip row is first filled when Card_Click
        // runs.
        BuildFeaturedGrid();
        MoreToggleButton.Visibility = Visibility.Collapsed;
        UpdateDemoText();
    }

    /// <summary>
    /// Rebuilds the cards from scratch on every call. Card_Click calls it after each selection, and
    /// rebuilding is how the selected highlight moves; the Clear keeps old cards from piling up.
    /// </summary>
    private void BuildFeaturedGrid()
    {
        // Control Either 是默认推荐，其他组合保留在 More 入口里。
        OptionList.Children.Clear();
        var first = true;
        foreach (var option in Featured)
        {
            var card = BuildCard(option);
            // Every card after the first gets a top gap of 14. With the single featured option,
            // one card is added and it has no margin.
            if (!first) card.Margin = new Thickness(0, 14, 0, 0);
            first = false;
            OptionList.Children.Add(card);
        }
    }

    /// <summary>
    /// Builds the card for one option: a keycap with ShortDisplayName in the header, a check badge
    /// on the right only when the option is selected, and the full name and tagline stacked below.
    /// </summary>
    private Border BuildCard(ModifierTriggerOption option)
    {
        // Selection is decided by comparing RawValue strings, not object identity, so an equal
        // option held by the store still matches.
        var isSelected = option.RawValue == ModifierTriggerOptionStore.SelectedOption.RawValue;

        var keycap = BuildKbd(option.ShortDisplayName);

        // The three columns are Auto for the keycap, Star to soak up the spare width and Auto for
        // the badge, which pushes the badge to the right edge.
        var headerGrid = new Grid();
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(keycap, 0);
        headerGrid.Children.Add(keycap);

        if (isSelected)
        {
            var checkGrid = new Grid
            {
                Width = 20, Height = 20,
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            checkGrid.Children.Add(new System.Windows.Shapes.Ellipse { Width = 20, Height = 20, Fill = BrandCyan });
            checkGrid.Children.Add(new TextBlock
            {
                Text = "✓",
                FontFamily = ZpixFont,
                FontSize = 13,
                FontWeight = FontWeights.Black,
                Foreground = BgPage,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            });
            Grid.SetColumn(checkGrid, 2);
            headerGrid.Children.Add(checkGrid);
        }

        var nameLabel = new TextBlock
        {
            Text = option.DisplayName,
            FontFamily = ZpixFont,
            FontSize = 15,
            FontWeight = FontWeights.Bold,
            Foreground = TextPrimary,
            Margin = new Thickness(0, 14, 0, 0),
        };

        var taglineLabel = new TextBlock
        {
            Text = TaglineFor(option),
            FontFamily = ZpixFont,
            FontSize = 14,
            Foreground = TextSecondary,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0),
        };

        var content = new StackPanel { Orientation = Orientation.Vertical };
        content.Children.Add(headerGrid);
        content.Children.Add(nameLabel);
        content.Children.Add(taglineLabel);

        // Tag carries the option so Card_Click can get it back from the sender. Selected cards get
        // their own background and border brushes.
        var card = new Border
        {
            Background = isSelected ? BgCard2 : BgCard1,
            BorderBrush = isSelected ? BrandCyanEdge : BorderSoft,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(18),
            MinHeight = 140,
            Cursor = System.Windows.Input.Cursors.Hand,
            Child = content,
            Tag = option,
        };

        if (isSelected)
        {
            // Direction 270 with ShadowDepth 6 places the glow below the card.
            card.Effect = new DropShadowEffect
            {
                Color = BrandCyan.Color,
                BlurRadius = 12,
                ShadowDepth = 6,
                Direction = 270,
                Opacity = 0.14,
            };
        }

        // Border has no Click event, so the mouse-up event is used instead.
        card.MouseLeftButtonUp += Card_Click;
        return card;
    }

    /// <summary>
    /// Small bordered label styled like a key, used for the short option name in the card header.
    /// </summary>
    private static Border BuildKbd(string text)
    {
        var border = new Border
        {
            Background = BgCard3,
            BorderBrush = Border16,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(7, 1, 7, 1),
            VerticalAlignment = VerticalAlignment.Center,
        };
        border.Child = new TextBlock
        {
            Text = text,
            FontFamily = MonoFont,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = TextPrimary,
        };
        return border;
    }

    /// <summary>
    /// Picks the localization key by RawValue: "alt_either" and "control_either" get their own
    /// taglines, and any other value falls back to the side tagline.
    /// </summary>
    private static string TaglineFor(ModifierTriggerOption option) => option.RawValue switch
    {
        "alt_either" => AppL10n.Tr("onboard.s3.windows.tag.altEither"),
        "control_either" => AppL10n.Tr("onboard.s3.windows.tag.ctrlEither"),
        _ => AppL10n.Tr("onboard.s3.windows.tag.side"),
    };

    private void BuildMoreChips()
    {
        MoreChipRow.Children.Clear();
        // Every option in ModifierTriggerOption.All whose RawValue is not in Featured, kept in the
        // order of All.
        var rest = ModifierTriggerOption.All.Where(o => !Featured.Any(f => f.RawValue == o.RawValue)).ToList();
        var first = true;
        foreach (var option in rest)
        {
            // Selection only changes the chip's border and text brushes; the chip background stays
            // the same.
            var isSelected = option.RawValue == ModifierTriggerOptionStore.SelectedOption.RawValue;
            var chip = new Border
            {
                Background = BgCard1,
                BorderBrush = isSelected ? BrandCyanEdge : Border16,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(12, 7, 12, 7),
                Cursor = System.Windows.Input.Cursors.Hand,
                Tag = option,
                Child = new TextBlock
                {
                    Text = option.DisplayName,
                    FontFamily = ZpixFont,
                    FontSize = 14,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = isSelected ? BrandCyan : TextSecondary,
                },
            };
            // A left margin of 10 on every chip after the first spaces the chips horizontally.
            if (!first) chip.Margin = new Thickness(10, 0, 0, 0);
            first = false;
            // Chips reuse Card_Click, which works because they also carry their option in Tag.
            chip.MouseLeftButtonUp += Card_Click;
            MoreChipRow.Children.Add(chip);
        }
    }

    private void MoreToggleButton_Click(object sender, RoutedEventArgs e)
    {
        // The chevron glyph and the scroll visibility are switched from the same flag, so they
        // stay in step.
        _showMoreOptions = !_showMoreOptions;
        MoreChevron.Text = _showMoreOptions ? "▼" : "▶";
        MoreScroll.Visibility = _showMoreOptions ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Card_Click(object sender, MouseButtonEventArgs e)
    {
        // Clicks from a sender without a ModifierTriggerOption Tag are ignored and cause no
        // rebuild.
        if (sender is not FrameworkElement fe) return;
        if (fe.Tag is not ModifierTriggerOption option) return;
        // The store is written only when the selection changes. Clicking the already selected
        // option skips the write but still rebuilds below.
        if (option.RawValue != ModifierTriggerOptionStore.SelectedOption.RawValue)
        {
            ModifierTriggerOptionStore.SelectedOption = option;
        }

        // Rebuilding replaces every card and chip, dropping the old elements together with their
        // handlers, and recomputes the selected styling from the store.
        BuildFeaturedGrid();
        BuildMoreChips();
        UpdateDemoText();
    }

    /// <summary>
    /// The demo sentence is prefix, then the selected option's DisplayName, then suffix. The option
    /// is read from the store on every call.
    /// </summary>
    private void UpdateDemoText()
    {
        DemoPrefix.Text = AppL10n.Tr("onboard.s3.demoPrefix");
        DemoKey.Text = ModifierTriggerOptionStore.SelectedOption.DisplayName;
        DemoSuffix.Text = AppL10n.Tr("onboard.s3.demoSuffix");
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        // 返回只在 onboarding 内部移动，不触发 Windows / Home 应用层返回。
        OnboardingCoordinator.Shared.Back();
    }

    /// <summary>
    /// The coordinator marks its current step completed, moves to the next step in its sequence if
    /// there is one, and saves.
    /// </summary>
    private void NextButton_Click(object sender, RoutedEventArgs e)
    {
        OnboardingCoordinator.Shared.Next();
    }
}
