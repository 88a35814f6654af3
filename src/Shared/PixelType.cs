/*
 * Supplies font families and size/weight tokens for text. Pixel families load from the
 * application's Fonts resources; standard families are comma-separated system fallback chains.
 * CnFont, EnFont and NumFont pick between these by reading Util.StandardFontStore.Enabled on every
 * access. Tokens and their semantic aliases are computed properties, so each read reflects the
 * current mode.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace PeldeNor.Shared;

/// <summary>
/// LormeTro desktop font roles: pixel fonts for Chinese, English, and numbers, or standard system fonts when enabled.
/// </summary>
public static class PixelType
{
    public const string CnName = "Zpix";
    public const string EnName = "Silkscreen-Regular";
    public const string EnBoldName = "Silkscreen-Bold";
    public const string NumName = "PixelOperatorMono";

    /// <summary>
    /// Pack base URI for fonts stored in the application's resources. Each "./#Name" selects the
    /// family with that name inside this location.
    /// </summary>
    private const string FontBaseUri = "pack://application:,,,/Fonts/";

    private static readonly FontFamily PixelCn =
        new FontFamily(new Uri(FontBaseUri), "./#" + CnName);
    private static readonly FontFamily PixelEn =
        new FontFamily(new Uri(FontBaseUri), "./#" + EnName);
    private static readonly FontFamily PixelEnBold =
        new FontFamily(new Uri(FontBaseUri), "./#" + EnBoldName);
    private static readonly FontFamily PixelNum =
        new FontFamily(new Uri(FontBaseUri), "./#" + NumName);

    // Standard mode (pixel fonts disabled).
    private static readonly FontFamily StdCn =
        new FontFamily("Microsoft YaHei UI, Microsoft YaHei, Segoe UI");
    private static readonly FontFamily StdEn =
        new FontFamily("Segoe UI Semibold, Segoe UI, Microsoft YaHei UI");
    private static readonly FontFamily StdNum =
        new FontFamily("Consolas, Microsoft YaHei UI");

    public static FontFamily CnFont => Util.StandardFontStore.Enabled ? StdCn : PixelCn;
    public static FontFamily EnFont => Util.StandardFontStore.Enabled ? StdEn : PixelEn;
    /// <summary>
    /// This one has no standard-mode alternative, so BrandTitle stays in the pixel bold face in
    /// both modes.
    /// </summary>
    public static FontFamily EnBoldFont => PixelEnBold;
    public static FontFamily NumFont => Util.StandardFontStore.Enabled ? StdNum : PixelNum;

    /// <summary>Plain system UI font for long materials.</summary>
    public static readonly FontFamily SystemFont = new FontFamily("Segoe UI");

    /// <summary>
    /// A value record bundling family, point size and weight. Of gives regular weight and Bold
    /// gives bold, so Ui resolves to CnFont at 14 pt, regular.
    /// </summary>
    public readonly record struct Token(FontFamily Family, double SizePt, FontWeight Weight)
    {
        public static Token Of(FontFamily f, double size) => new(f, size, FontWeights.Regular);
        public static Token Bold(FontFamily f, double size) => new(f, size, FontWeights.Bold);
    }

    // Font tokens
    public static Token Eyebrow => Token.Of(EnFont, 14);
    public static Token CodeSmall => Token.Of(CnFont, 14);
    public static Token NavLabel => Token.Of(EnFont, 14);
    public static Token Ui => Token.Of(CnFont, 14);
    public static Token UiLarge => Token.Of(CnFont, 16);
    public static Token TitleLarge => Token.Of(CnFont, 24);
    public static Token BrandTitle => Token.Bold(EnBoldFont, 20);
    public static Token LongBody => Token.Of(SystemFont, 15);
    public static Token LongBodyMedium => Token.Of(SystemFont, 13);
    public static Token LongBodySmall => Token.Of(SystemFont, 12);
    public static Token Mono => Token.Of(CnFont, 14);
    public static Token Numeric => Token.Of(NumFont, 14);
    public static Token NumericSmall => Token.Of(NumFont, 12);

    // Semantic aliases
    public static Token Brand => BrandTitle;
    /// <summary>
    /// Aliases return the same tokens. For example, PageTitle is TitleLarge (CnFont, 24), and
    /// Label, Body and Subtitle are all Ui.
    /// </summary>
    public static Token PageTitle => TitleLarge;
    public static Token SectionTitle => UiLarge;
    public static Token Body => Ui;
    public static Token BodyLong => LongBody;
    public static Token Subtitle => Ui;
    public static Token Caption => CodeSmall;
    public static Token Badge => CodeSmall;
    public static Token Label => Ui;
    public static Token Tag => Eyebrow;
}
