/*
 * Binds the panel to the shared PetVisibilityStore for the always-visible switch, and mirrors that
 * store and PetPlacementStore into hint and button texts. Change notifications for IsPetVisible
 * and IsPlacementMode are routed to the refresh methods. The button only toggles placement mode,
 * so its label changes through the store's notification rather than being set by the click.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using PeldeNor.Localization;
using PeldeNor.Pet;
using PeldeNor.Util;

namespace PeldeNor.Settings
{
    /// <summary>
    /// 常驻小精灵面板。
    /// 常驻开关绑定 PetVisibilityStore；"放置小精灵"按钮开关悬浮窗的拖拽放置模式。
    /// </summary>
    public partial class PetSettingsView : UserControl
    {
        public PetSettingsView()
        {
            InitializeComponent();
            VisibleLabel.Text = AppL10n.Tr("settings.pet.visibleTitle");
            PlacementLabel.Text = AppL10n.Tr("settings.pet.placementTitle");
            DataContext = PetVisibilityStore.Shared;
            PetVisibilityStore.Shared.PropertyChanged += OnStoreChanged;
            PetPlacementStore.Shared.PropertyChanged += OnPlacementChanged;
            // The texts are filled once here because the handlers react only to later changes.
            RefreshVisibleHint();
            RefreshPlacement();
        }

        private void OnStoreChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Notifications for other properties are ignored, so only visibility changes rewrite
            // the hint.
            if (e.PropertyName == nameof(PetVisibilityStore.IsPetVisible))
            {
                RefreshVisibleHint();
            }
        }

        private void OnPlacementChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(PetPlacementStore.IsPlacementMode))
            {
                RefreshPlacement();
            }
        }

        private void RefreshVisibleHint()
        {
            VisibleHint.Text = PetVisibilityStore.Shared.IsPetVisible ? AppL10n.Tr("settings.pet.visibleOn") : AppL10n.Tr("settings.pet.visibleOff");
        }

        private void RefreshPlacement()
        {
            // A single read drives both the hint and the button label, so the two always agree.
            var on = PetPlacementStore.Shared.IsPlacementMode;
            PlacementHint.Text = on ? AppL10n.Tr("settings.pet.placementIn") : AppL10n.Tr("settings.pet.placementOff");
            PlacementButton.Content = on ? AppL10n.Tr("settings.pet.placementDone") : AppL10n.Tr("settings.pet.placementStart");
        }

        private void PlacementButton_Click(object sender, RoutedEventArgs e)
        {
            // 只切换 IsPlacementMode
            PetPlacementStore.Shared.Toggle();
        }
    }
}
