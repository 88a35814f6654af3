/*
 * Shows a 3×3 grid of Quick Echo slots with one selected at a time, plus a panel describing the
 * selected slot. Each cell's Tag holds a slot key that looks up localized label, title, tagline
 * and sample text in SlotDetails. The constructor gathers the cells and their label and code
 * TextBlocks into index-aligned arrays and writes the labels. Each click then sets _selectedSlot,
 * restyles every cell in RefreshGrid and refills the panel in ApplyDetail.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PeldeNor.Localization;

namespace PeldeNor.Home.Onboarding
{
    /// <summary>
    /// Onboarding · 快速 Echo 二级入口。
    ///
    /// 3×3 slot 矩阵(标签 + 短码);单选,默认中间 echo_general;
    /// 底部显示所选 slot 的标签 + 标题 + tagline + sample。
    /// </summary>
    public partial class QuickEchoEntryView : UserControl
    {
        /// <summary>
        /// Used for three things: the starting selection, the center cell's own styling and the
        /// fallback when a selected key has no details.
        /// </summary>
        private const string CenterSlot = "echo_general";

        /// <summary>
        /// Brushes are static and shared by all instances. They are parsed once from #AARRGGBB
        /// strings.
        /// </summary>
        private static readonly Brush SelFill = Brush("#2612E6F0");
        private static readonly Brush CenterFill = Brush("#FF17243C");
        private static readonly Brush PlainFill = Brush("#FF101B31");
        private static readonly Brush SelEdge = Brush("#6B12E6F0");
        private static readonly Brush SoftBorder = Brush("#1A82AADC");
        private static readonly Brush LabelSel = Brush("#FF12E6F0");
        private static readonly Brush LabelCenter = Brush("#FFE8F0FC");
        private static readonly Brush LabelPlain = Brush("#FFA8B8CF");
        private static readonly Brush CodeSel = Brush("#E66B7A93");
        private static readonly Brush CodePlain = Brush("#8C6B7A93");

        /// <summary>
        /// Builds keys as "onboard.s55.&lt;detailKey&gt;.&lt;field&gt;". The sample uses a separate
        /// key, so D("c1", "cx") takes its label from onboard.s55.c1.label but its sample from
        /// onboard.s55.cx.sample. All three custom slots share one sample.
        /// </summary>
        private static SlotDetail D(string detailKey, string sampleKey)
            => new(AppL10n.Tr("onboard.s55." + detailKey + ".label"),
                   AppL10n.Tr("onboard.s55." + detailKey + ".title"),
                   AppL10n.Tr("onboard.s55." + detailKey + ".tagline"),
                   AppL10n.Tr("onboard.s55." + sampleKey + ".sample"));

        /// <summary>
        /// Text is translated once, when the type is first initialized. The keys must match the
        /// cell Tags, because the constructor reads them with the indexer, which throws
        /// KeyNotFoundException on a missing key.
        /// </summary>
        private static readonly Dictionary<string, SlotDetail> SlotDetails = new()
        {
            ["schedule_todo"] = D("st", "st"),
            ["inspiration_note"] = D("in", "in"),
            ["prompt_writer"] = D("pw", "pw"),
            ["precise_input"] = D("pi", "pi"),
            ["echo_general"] = D("eg", "eg"),
            ["translate_zh_en"] = D("tr", "tr"),
            ["custom_slot_1"] = D("c1", "cx"),
            ["custom_slot_2"] = D("c2", "cx"),
            ["custom_slot_3"] = D("c3", "cx"),
        };

        /// <summary>
        /// Start as empty arrays, so the loops do nothing before the constructor fills them.
        /// </summary>
        private Border[] _cells = System.Array.Empty<Border>();
        private TextBlock[] _labels = System.Array.Empty<TextBlock>();
        private TextBlock[] _codes = System.Array.Empty<TextBlock>();

        private string _selectedSlot = CenterSlot;

        private sealed record SlotDetail(string Label, string Title, string Tagline, string Sample);

        public QuickEchoEntryView()
        {
            InitializeComponent();
            EyebrowText.Text = AppL10n.Tr("onboard.s55.eyebrow");
            QuickEchoTitleText.Text = AppL10n.Tr("onboard.s55.title");
            SubtitleText.Text = AppL10n.Tr("onboard.s55.subtitle");
            NextText.Text = AppL10n.Tr("onboard.s55.next");
            BackText.Text = AppL10n.Tr("onboard.windows.back");

            // The three arrays must stay in the same cell order, since index i addresses cell i's
            // Border, label and code together.
            _cells = new[] { Cell0, Cell1, Cell2, Cell3, Cell4, Cell5, Cell6, Cell7, Cell8 };
            _labels = new[] { Cell0Label, Cell1Label, Cell2Label, Cell3Label, Cell4Label, Cell5Label, Cell6Label, Cell7Label, Cell8Label };
            _codes = new[] { Cell0Code, Cell1Code, Cell2Code, Cell3Code, Cell4Code, Cell5Code, Cell6Code, Cell7Code, Cell8Code };

            for (int i = 0; i < _cells.Length; i++)
            {
                // The cast throws if a cell's Tag is not a string.
                var slot = (string)_cells[i].Tag;
                _labels[i].Text = SlotDetails[slot].Label;
            }

            RefreshGrid();
            ApplyDetail();
        }

        private void Cell_Click(object sender, MouseButtonEventArgs e)
        {
            // Ignores senders that are not Borders or that have no string Tag. Clicking the
            // already selected cell just repaints the same state.
            if (sender is not Border border) return;
            if (border.Tag is not string slot) return;
            _selectedSlot = slot;
            RefreshGrid();
            ApplyDetail();
        }

        private void RefreshGrid()
        {
            for (int i = 0; i < _cells.Length; i++)
            {
                var slot = (string)_cells[i].Tag;
                var selected = slot == _selectedSlot;
                var center = slot == CenterSlot;
                // Selection beats the center style. After clicking schedule_todo, that cell gets
                // SelFill, echo_general gets CenterFill and the other seven get PlainFill.
                _cells[i].Background = selected ? SelFill : center ? CenterFill : PlainFill;
                _cells[i].BorderBrush = selected ? SelEdge : SoftBorder;
                _cells[i].BorderThickness = new Thickness(selected ? 1.5 : 1.0);
                _labels[i].Foreground = selected ? LabelSel : center ? LabelCenter : LabelPlain;
                _codes[i].Foreground = selected ? CodeSel : CodePlain;
            }
        }

        private void ApplyDetail()
        {
            // Cell_Click accepts any string Tag, so an unknown key falls back to the center slot's
            // details instead of throwing.
            var detail = SlotDetails.TryGetValue(_selectedSlot, out var d) ? d : SlotDetails[CenterSlot];
            DetailLabelText.Text = detail.Label;
            DetailTitleText.Text = detail.Title;
            DetailTaglineText.Text = detail.Tagline;
            // Wraps the sample in curly quotation marks.
            DetailSampleText.Text = "“" + detail.Sample + "”";
        }

        /// <summary>
        /// ConvertFromString throws on a malformed color string, which would fail the type's static
        /// initialization.
        /// </summary>
        private static Brush Brush(string hex) => new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));

        private void BackButton_Click(object sender, RoutedEventArgs e) => OnboardingCoordinator.Shared.Back();

        private void NextButton_Click(object sender, RoutedEventArgs e) => OnboardingCoordinator.Shared.Next();
    }
}
