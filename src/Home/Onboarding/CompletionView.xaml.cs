/*
 * Builds the last onboarding step. The constructor fills every label from the localization table
 * and shows the currently selected trigger key in both gesture chips. It loads a pet portrait from
 * the app folder when the file exists, and ties a checkbox to the shared pet-visibility setting.
 * The checkbox is seeded while _loading is set, so only user toggles are written back to the store
 * and refresh the hint. The back and finish buttons hand navigation to the shared onboarding
 * coordinator.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using PeldeNor.Globe;
using PeldeNor.Localization;
using PeldeNor.Pet;

namespace PeldeNor.Home.Onboarding;

public partial class CompletionView : UserControl
{
    /// <summary>
    /// Set only while the constructor seeds the checkbox, so PetVisibleCheck_Changed ignores that
    /// programmatic change instead of writing the same value back to the store.
    /// </summary>
    private bool _loading;

    public CompletionView()
    {
        InitializeComponent();
        EyebrowText.Text = AppL10n.Tr("onboard.s5dep.eyebrow");
        TitleText.Text = AppL10n.Tr("onboard.s5dep.title");
        SubtitleText.Text = AppL10n.Tr("onboard.s5dep.subtitle");
        FinishText.Text = AppL10n.Tr("onboard.s5dep.finish");
        BackText.Text = AppL10n.Tr("onboard.windows.back");
        PetTitleText.Text = AppL10n.Tr("onboard.s5dep.petTitle");
        GesturesText.Text = AppL10n.Tr("onboard.s5dep.gestures");
        G1TitleText.Text = AppL10n.Tr("onboard.s5dep.g1.title");
        G1DetailText.Text = AppL10n.Tr("onboard.s5dep.g1.detail");
        G2TitleText.Text = AppL10n.Tr("onboard.s5dep.g2.title");
        G2DetailText.Text = AppL10n.Tr("onboard.s5dep.g2.detail");
        ChangeHintText.Text = AppL10n.Tr("onboard.s5dep.changeHint");

        // Read once at construction; nothing here subscribes to option changes, so these chips
        // keep the name selected when the view was built.
        var trigger = ModifierTriggerOptionStore.SelectedOption.ShortDisplayName;
        G1Chip1.Text = trigger;
        G2Chip1.Text = trigger;

        LoadPetPortrait();

        _loading = true;
        PetVisibleCheck.IsChecked = PetVisibilityStore.Shared.IsPetVisible;
        _loading = false;
        UpdatePetHint();
    }

    // 宝宝小头图 portraits/baobao.png。
    private void LoadPetPortrait()
    {
        var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PetResources",
            "PetEngineRuntime", "portraits", "baobao.png");
        // A missing file leaves PetPortrait.Source as it is, with no exception.
        if (!File.Exists(path)) return;
        var bi = new BitmapImage();
        bi.BeginInit();
        // OnLoad decodes the whole file during EndInit, so the image does not keep the file open
        // afterwards.
        bi.CacheOption = BitmapCacheOption.OnLoad;
        bi.UriSource = new Uri(path, UriKind.Absolute);
        bi.EndInit();
        PetPortrait.Source = bi;
    }

    private void PetVisibleCheck_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        // IsChecked is nullable; a null state is stored as hidden, the same as unchecked.
        PetVisibilityStore.Shared.IsPetVisible = PetVisibleCheck.IsChecked == true;
        UpdatePetHint();
    }

    private void UpdatePetHint()
    {
        PetHintText.Text = PetVisibleCheck.IsChecked == true
            ? AppL10n.Tr("onboard.s5dep.petOn")
            : AppL10n.Tr("onboard.s5dep.petOff");
    }

    private void BackButton_Click(object sender, RoutedEventArgs e) => OnboardingCoordinator.Shared.Back();
    private void FinishButton_Click(object sender, RoutedEventArgs e) => OnboardingCoordinator.Shared.Next();
}
