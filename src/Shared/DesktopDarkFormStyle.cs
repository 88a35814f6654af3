/*
 * Builds three shared WPF styles, for TextBox, PasswordBox and ComboBox, that give each control a
 * rounded, bordered surface with a drop shadow and a focus glow. The colour fields feed the Brush
 * helper, whose frozen brushes fill each Style's base setters and its IsFocused and IsEnabled
 * triggers. Each Style also sets a ControlTemplate parsed from an inline XAML string. That
 * template binds its Border to the control's Background, BorderBrush, BorderThickness and Padding,
 * so the style triggers recolour it, while the template's own triggers show the glow, widen the
 * border and fade it when disabled. All of it is built once, during static initialization of the
 * class.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Markup;

namespace PeldeNor.Shared;

/// <summary>
/// Desktop "dark-form" control vocabulary for TextBox / PasswordBox /
/// ComboBox templates:
///   - resting/focused/disabled/blocked state colours,
///   - 14 px rounded corners,
///   - a soft cyan drop shadow under the input surface,
///   - **focus ring** that paints a 3 px cyan glow and widens the border
///     to 1.3 px while the control has focus.
/// Padding is `14 / 6 / 14 / 6`.
///
/// Each form control's `ControlTemplate` uses a `Border` for the
/// background + box-shadow effect so the rounded rectangle and drop
/// shadow paint together in one pass — WPF `TextBox` itself has no
/// `CornerRadius` property.
/// </summary>
public static class DesktopDarkFormStyle
{
    // ── Resting state ──
    private static readonly Color RestingFill        = DesktopSurfacePalette.PanelMuted;
    /// <summary>
    /// Static readonly fields initialize in textual order, and the Style fields below read these
    /// colours through Brush. A Style moved above a colour it uses would see default(Color), which
    /// is fully transparent black, rather than the value written here.
    /// </summary>
    private static readonly Color RestingBorder      = Rgba(88, 103, 132, 0.225);
    private static readonly Color RestingContent     = DesktopSurfacePalette.TextPrimary;
    private static readonly Color RestingPlaceholder = Rgba(227, 232, 239, 0.6336);
    private static readonly Color RestingFocusRing   = Rgba(19, 221, 236, 0.32);

    // ── Focused state ──
    private static readonly Color FocusedFill        = DesktopSurfacePalette.PanelRaised;
    /// <summary>
    /// FocusedFill, FocusedBorder and FocusedContent reach the controls only through the IsFocused
    /// style triggers. The glow and the 1.3 px border come from the template's own IsFocused
    /// trigger instead.
    /// </summary>
    private static readonly Color FocusedBorder      = DesktopSurfacePalette.BorderStrong;
    private static readonly Color FocusedContent     = DesktopSurfacePalette.TextPrimary;
    private static readonly Color FocusedPlaceholder = Rgba(227, 232, 239, 0.6912);
    private static readonly Color FocusedFocusRing   = Rgba(19, 221, 236, 0.72);

    // ── Disabled state ──
    private static readonly Color DisabledFill        = Rgba(14, 19, 26, 0.8036);
    /// <summary>
    /// DisabledFill, DisabledBorder and DisabledContent are applied by the IsEnabled=false
    /// triggers. In that state the template also sets the Border's Opacity to 0.5, so the fill and
    /// border look fainter than these alphas alone would make them.
    /// </summary>
    private static readonly Color DisabledBorder      = Rgba(88, 103, 132, 0.1296);
    private static readonly Color DisabledContent     = DesktopSurfacePalette.TextMuted;
    private static readonly Color DisabledPlaceholder = Rgba(169, 178, 191, 0.464);
    private static readonly Color DisabledFocusRing   = System.Windows.Media.Colors.Transparent;

    // ── Blocked state  (validation error path) ──
    private static readonly Color BlockedFill        = Rgba(255, 141, 152, 0.12);
    private static readonly Color BlockedBorder      = Rgba(255, 141, 152, 0.58);
    private static readonly Color BlockedContent     = DesktopSurfacePalette.TextPrimary;
    private static readonly Color BlockedPlaceholder = DesktopSurfacePalette.TextSecondary;
    private static readonly Color BlockedFocusRing   = Rgba(255, 141, 152, 0.36);

    // ── Drop-shadow colors ──
    // Rgba with cyan base color (19,221,236) at varying alpha
    private static readonly Color RestingShadow = Rgba(19, 221, 236, 0.060);
    private static readonly Color FocusedShadow = Rgba(19, 221, 236, 0.280);

    /// <summary>
    /// Each call makes a new brush and freezes it, so the one instance stored in a static Style can
    /// be shared by every control that uses the style, and across threads, with no change tracking.
    /// A frozen brush can't be modified afterwards, so recolouring means supplying a new brush.
    /// </summary>
    private static System.Windows.Media.SolidColorBrush Brush(System.Windows.Media.Color c)
    {
        var b = new System.Windows.Media.SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Parses the TextBox template from XAML at runtime and runs once, from the TextBoxStyle
    /// initializer. The Grid stacks the content Border under the focusGlow Border. The glow is not
    /// hit-testable, so clicks pass through to the text. PART_ContentHost is the named part TextBox
    /// looks for to host its editable text, so it must keep that name.
    /// </summary>
    private static System.Windows.Controls.ControlTemplate CreateTextBoxTemplate()
    {
        // The markup declares the presentation and x namespaces itself because Parse has no
        // surrounding XAML context. Its attributes are single-quoted, so the verbatim string needs
        // no doubled quotes. The DropShadowEffect sits on the outer Border, so it applies to that
        // Border's whole subtree. The 3 px glow ring starts at Opacity 0 and is softened by a 0.8
        // blur.
        var xaml = @"
<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
                 xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
                 TargetType='TextBox'>
    <Grid>
        <!-- Background + Border rounded rectangle -->
        <Border x:Name='border'
                Background='{TemplateBinding Background}'
                BorderBrush='{TemplateBinding BorderBrush}'
                BorderThickness='{TemplateBinding BorderThickness}'
                CornerRadius='14'
                Padding='{TemplateBinding Padding}'>
            <!-- Shadow effect (resting: blur 2, focused: blur 9) -->
            <Border.Effect>
                <DropShadowEffect x:Name='shadow'
                                  BlurRadius='2'
                                  ShadowDepth='2'
                                  Direction='270'
                                  Opacity='0.06'
                                  Color='#13DDEC' />
            </Border.Effect>
            
            <!-- Content -->
            <ScrollViewer x:Name='PART_ContentHost'
                          Focusable='False'
                          HorizontalScrollBarVisibility='Hidden'
                          VerticalScrollBarVisibility='Hidden' />
        </Border>
        
        <!-- Focus ring overlay (only visible when IsFocused=True) -->
        <Border x:Name='focusGlow'
                CornerRadius='14'
                BorderThickness='3'
                BorderBrush='#13DDEC'
                Opacity='0'
                IsHitTestVisible='False'>
            <Border.Effect>
                <BlurEffect Radius='0.8' />
            </Border.Effect>
        </Border>
    </Grid>
    
    <ControlTemplate.Triggers>
        <!-- Focused state: show glow, increase shadow, change border width -->
        <Trigger Property='IsFocused' Value='True'>
            <Setter TargetName='focusGlow' Property='Opacity' Value='1' />
            <Setter TargetName='border' Property='BorderThickness' Value='1.3' />
        </Trigger>
        
        <!-- Disabled state: reduce opacity -->
        <Trigger Property='IsEnabled' Value='False'>
            <Setter TargetName='border' Property='Opacity' Value='0.5' />
        </Trigger>
    </ControlTemplate.Triggers>
</ControlTemplate>";

        // Parse returns object, so the cast throws if the root element isn't a ControlTemplate.
        // Any parse error here is raised during static initialization and then surfaces as a
        // TypeInitializationException on the first use of DesktopDarkFormStyle.
        return (System.Windows.Controls.ControlTemplate)System.Windows.Markup.XamlReader.Parse(xaml);
    }

    /// <summary>
    /// Uses the same layout and triggers as the TextBox template, targeted at PasswordBox, which
    /// also hosts its masked text in the part named PART_ContentHost.
    /// </summary>
    private static System.Windows.Controls.ControlTemplate CreatePasswordBoxTemplate()
    {
        var xaml = @"
<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
                 xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
                 TargetType='PasswordBox'>
    <Grid>
        <!-- Background + Border rounded rectangle -->
        <Border x:Name='border'
                Background='{TemplateBinding Background}'
                BorderBrush='{TemplateBinding BorderBrush}'
                BorderThickness='{TemplateBinding BorderThickness}'
                CornerRadius='14'
                Padding='{TemplateBinding Padding}'>
            <!-- Shadow effect -->
            <Border.Effect>
                <DropShadowEffect x:Name='shadow'
                                  BlurRadius='2'
                                  ShadowDepth='2'
                                  Direction='270'
                                  Opacity='0.06'
                                  Color='#13DDEC' />
            </Border.Effect>
            
            <!-- Content -->
            <ScrollViewer x:Name='PART_ContentHost'
                          Focusable='False'
                          HorizontalScrollBarVisibility='Hidden'
                          VerticalScrollBarVisibility='Hidden' />
        </Border>
        
        <!-- Focus ring overlay -->
        <Border x:Name='focusGlow'
                CornerRadius='14'
                BorderThickness='3'
                BorderBrush='#13DDEC'
                Opacity='0'
                IsHitTestVisible='False'>
            <Border.Effect>
                <BlurEffect Radius='0.8' />
            </Border.Effect>
        </Border>
    </Grid>
    
    <ControlTemplate.Triggers>
        <Trigger Property='IsFocused' Value='True'>
            <Setter TargetName='focusGlow' Property='Opacity' Value='1' />
            <Setter TargetName='border' Property='BorderThickness' Value='1.3' />
        </Trigger>
        
        <Trigger Property='IsEnabled' Value='False'>
            <Setter TargetName='border' Property='Opacity' Value='0.5' />
        </Trigger>
    </ControlTemplate.Triggers>
</ControlTemplate>";

        return (System.Windows.Controls.ControlTemplate)System.Windows.Markup.XamlReader.Parse(xaml);
    }

    /// <summary>
    /// The ComboBox template shows the selected item through a ContentPresenter rather than the
    /// TextBox content host, opens its list in a popup, and applies the same focus and disabled
    /// triggers.
    /// </summary>
    private static System.Windows.Controls.ControlTemplate CreateComboBoxTemplate()
    {
        // The transparent ToggleButton fills the content area and is bound two-way to
        // IsDropDownOpen, so a press anywhere on the box opens or closes the list. It isn't
        // focusable, which keeps focus, and with it the IsFocused triggers, on the ComboBox. The
        // ContentPresenter ignores hit tests, so presses reach the toggle. The popup's MinWidth
        // follows the border's ActualWidth, making the list at least as wide as the box. The
        // popup's Border takes the control's Background and BorderBrush, so the list recolours
        // with the style triggers.
        var xaml = @"
<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
                 xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
                 TargetType='ComboBox'>
    <Grid>
        <!-- Background + Border rounded rectangle -->
        <Border x:Name='border'
                Background='{TemplateBinding Background}'
                BorderBrush='{TemplateBinding BorderBrush}'
                BorderThickness='{TemplateBinding BorderThickness}'
                CornerRadius='14'
                Padding='{TemplateBinding Padding}'>
            <!-- Shadow effect -->
            <Border.Effect>
                <DropShadowEffect x:Name='shadow'
                                  BlurRadius='2'
                                  ShadowDepth='2'
                                  Direction='270'
                                  Opacity='0.06'
                                  Color='#13DDEC' />
            </Border.Effect>
            
            <!-- Content area -->
            <Grid>
                <ToggleButton x:Name='toggle'
                              Focusable='False'
                              ClickMode='Press'
                              IsChecked='{Binding IsDropDownOpen, Mode=TwoWay, RelativeSource={RelativeSource TemplatedParent}}'>
                    <ToggleButton.Template>
                        <ControlTemplate TargetType='ToggleButton'>
                            <Border Background='Transparent' />
                        </ControlTemplate>
                    </ToggleButton.Template>
                </ToggleButton>
                <ContentPresenter x:Name='contentPresenter'
                                  Content='{TemplateBinding SelectionBoxItem}'
                                  ContentTemplate='{TemplateBinding SelectionBoxItemTemplate}'
                                  ContentTemplateSelector='{TemplateBinding ItemTemplateSelector}'
                                  TextElement.Foreground='{TemplateBinding Foreground}'
                                  IsHitTestVisible='False'
                                  Margin='4,0,0,0'
                                  VerticalAlignment='Center' />
                <Popup x:Name='PART_Popup'
                       Placement='Bottom'
                       AllowsTransparency='True'
                       Focusable='False'
                       IsOpen='{Binding IsDropDownOpen, Mode=TwoWay, RelativeSource={RelativeSource TemplatedParent}}'
                       MinWidth='{Binding ActualWidth, ElementName=border}'
                       MaxHeight='{TemplateBinding MaxDropDownHeight}'>
                    <Border Background='{TemplateBinding Background}'
                            BorderBrush='{TemplateBinding BorderBrush}'
                            BorderThickness='1'>
                        <ScrollViewer>
                            <ItemsPresenter KeyboardNavigation.DirectionalNavigation='Contained' />
                        </ScrollViewer>
                    </Border>
                </Popup>
            </Grid>
        </Border>
        
        <!-- Focus ring overlay -->
        <Border x:Name='focusGlow'
                CornerRadius='14'
                BorderThickness='3'
                BorderBrush='#13DDEC'
                Opacity='0'
                IsHitTestVisible='False'>
            <Border.Effect>
                <BlurEffect Radius='0.8' />
            </Border.Effect>
        </Border>
    </Grid>
    
    <ControlTemplate.Triggers>
        <Trigger Property='IsFocused' Value='True'>
            <Setter TargetName='focusGlow' Property='Opacity' Value='1' />
            <Setter TargetName='border' Property='BorderThickness' Value='1.3' />
        </Trigger>
        
        <Trigger Property='IsEnabled' Value='False'>
            <Setter TargetName='border' Property='Opacity' Value='0.5' />
        </Trigger>
    </ControlTemplate.Triggers>
</ControlTemplate>";

        // ComboBox looks up PART_Popup by name for its drop-down, so that name in the markup above
        // must stay as written.
        return (System.Windows.Controls.ControlTemplate)System.Windows.Markup.XamlReader.Parse(xaml);
    }

    /// <summary>TextBox style with rounded-border template.</summary>
    public static readonly Style TextBoxStyle = new(typeof(TextBox))
    {
        Setters =
        {
            new Setter(Control.BackgroundProperty, Brush(RestingFill)),
            new Setter(Control.ForegroundProperty, Brush(RestingContent)),
            new Setter(Control.BorderBrushProperty, Brush(RestingBorder)),
            // Resting border width = 1.0; template swaps
            // <Border.BorderThickness> to 1.3 on focus.
            new Setter(Control.BorderThicknessProperty, new Thickness(1)),
            new Setter(Control.PaddingProperty, new Thickness(14, 6, 14, 6)),
            new Setter(Control.FontFamilyProperty, PixelType.SystemFont),
            new Setter(Control.FontSizeProperty, 14.0),
            // Caret = same as content colour.
            new Setter(TextBoxBase.CaretBrushProperty, Brush(RestingContent)),
            new Setter(Control.TemplateProperty, CreateTextBoxTemplate()),
        },
        Triggers =
        {
            // ── IsFocused = true ──
            new Trigger
            {
                // While the control has focus, style trigger setters override the base setters,
                // and the template's TemplateBindings pass the new brushes to the inner Border and
                // the content. If both triggers matched at once, the IsEnabled one would win for
                // the properties they share, because it comes later in the collection.
                Property = UIElement.IsFocusedProperty,
                Value = true,
                Setters =
                {
                    new Setter(Control.BackgroundProperty, Brush(FocusedFill)),
                    new Setter(Control.BorderBrushProperty, Brush(FocusedBorder)),
                    new Setter(Control.ForegroundProperty, Brush(FocusedContent)),
                    new Setter(TextBoxBase.CaretBrushProperty, Brush(FocusedContent)),
                },
            },
            // ── IsEnabled = false ──
            new Trigger
            {
                Property = UIElement.IsEnabledProperty,
                Value = false,
                Setters =
                {
                    new Setter(Control.BackgroundProperty, Brush(DisabledFill)),
                    new Setter(Control.BorderBrushProperty, Brush(DisabledBorder)),
                    new Setter(Control.ForegroundProperty, Brush(DisabledContent)),
                    new Setter(TextBoxBase.CaretBrushProperty, Brush(DisabledContent)),
                },
            },
        },
    };

    /// <summary>PasswordBox style with rounded-border template.</summary>
    public static readonly Style PasswordBoxStyle = new(typeof(PasswordBox))
    {
        Setters =
        {
            new Setter(Control.BackgroundProperty, Brush(RestingFill)),
            new Setter(Control.ForegroundProperty, Brush(RestingContent)),
            new Setter(Control.BorderBrushProperty, Brush(RestingBorder)),
            // Resting border width = 1.0; template swaps
            // <Border.BorderThickness> to 1.3 on focus.
            new Setter(Control.BorderThicknessProperty, new Thickness(1)),
            new Setter(Control.PaddingProperty, new Thickness(14, 6, 14, 6)),
            new Setter(Control.FontFamilyProperty, PixelType.SystemFont),
            new Setter(Control.FontSizeProperty, 14.0),
            new Setter(Control.TemplateProperty, CreatePasswordBoxTemplate()),
        },
        Triggers =
        {
            new Trigger
            {
                // Applies the same focus and disabled recolouring as TextBoxStyle to Background,
                // BorderBrush and Foreground. The later IsEnabled trigger takes precedence where
                // both match.
                Property = UIElement.IsFocusedProperty,
                Value = true,
                Setters =
                {
                    new Setter(Control.BackgroundProperty, Brush(FocusedFill)),
                    new Setter(Control.BorderBrushProperty, Brush(FocusedBorder)),
                    new Setter(Control.ForegroundProperty, Brush(FocusedContent)),
                },
            },
            new Trigger
            {
                Property = UIElement.IsEnabledProperty,
                Value = false,
                Setters =
                {
                    new Setter(Control.BackgroundProperty, Brush(DisabledFill)),
                    new Setter(Control.BorderBrushProperty, Brush(DisabledBorder)),
                    new Setter(Control.ForegroundProperty, Brush(DisabledContent)),
                },
            },
        },
    };

    /// <summary>ComboBox style with rounded-border template.</summary>
    public static readonly Style ComboBoxStyle = new(typeof(ComboBox))
    {
        Setters =
        {
            new Setter(Control.BackgroundProperty, Brush(RestingFill)),
            new Setter(Control.ForegroundProperty, Brush(RestingContent)),
            new Setter(Control.BorderBrushProperty, Brush(RestingBorder)),
            // Resting border width = 1.0; template swaps
            // <Border.BorderThickness> to 1.3 on focus.
            new Setter(Control.BorderThicknessProperty, new Thickness(1)),
            new Setter(Control.PaddingProperty, new Thickness(14, 6, 14, 6)),
            new Setter(Control.FontFamilyProperty, PixelType.SystemFont),
            new Setter(Control.FontSizeProperty, 14.0),
            new Setter(Control.TemplateProperty, CreateComboBoxTemplate()),
        },
        Triggers =
        {
            new Trigger
            {
                // ComboBox focus swaps the same three brushes. The template's ContentPresenter
                // follows Foreground through TemplateBinding.
                Property = UIElement.IsFocusedProperty,
                Value = true,
                Setters =
                {
                    new Setter(Control.BackgroundProperty, Brush(FocusedFill)),
                    new Setter(Control.BorderBrushProperty, Brush(FocusedBorder)),
                    new Setter(Control.ForegroundProperty, Brush(FocusedContent)),
                },
            },
            new Trigger
            {
                Property = UIElement.IsEnabledProperty,
                Value = false,
                Setters =
                {
                    new Setter(Control.BackgroundProperty, Brush(DisabledFill)),
                    new Setter(Control.BorderBrushProperty, Brush(DisabledBorder)),
                    new Setter(Control.ForegroundProperty, Brush(DisabledContent)),
                },
            },
        },
    };

    /// <summary>
    /// FromArgb takes alpha first, so the arguments are reordered here. The fraction is scaled to
    /// 0..255 and rounded: 0.32 gives 81.6, stored as 82, and 0.06 gives 15.3, stored as 15.
    /// Math.Round uses banker's rounding, so an exact half such as 0.5 × 255 = 127.5 rounds to the
    /// even 128. Alpha is expected between 0 and 1.
    /// </summary>
    private static Color Rgba(byte r, byte g, byte b, double alpha)
        => System.Windows.Media.Color.FromArgb(
            (byte)Math.Round(alpha * 255),
            r,
            g,
            b);
}
