/*
 * Renders the pet gallery as code-built clickable tiles plus a detail pane for a locally selected
 * profile, and drives deployment through the shared visibility and placement stores. The selection
 * starts from the store's loadout. Tile clicks change only this view's selection; the store
 * changes only through deploy, undeploy or the header toggles. Whenever either store raises
 * PropertyChanged while the view is loaded, the tiles, the detail pane and the header glyphs are
 * all rebuilt from scratch rather than patched.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PeldeNor.Util;

namespace PeldeNor.Pet
{
    /// <summary>
    /// Pet gallery: a grid of pet tiles plus a detail pane with deploy/undeploy actions,
    /// and header toggles for pet visibility and placement mode. Driven by
    /// PetVisibilityStore and PetPlacementStore.
    /// </summary>
    public partial class PetDexView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Both stores are shared instances, so handlers attached to them keep this view reachable
        /// until they are detached in OnUnloaded.
        /// </summary>
        private readonly PetVisibilityStore _store = PetVisibilityStore.Shared;
        private readonly PetPlacementStore _placement = PetPlacementStore.Shared;
        /// <summary>
        /// The profile shown in the detail pane. It is never null because ProfileFor always returns
        /// an entry, and store changes do not move it.
        /// </summary>
        private PetDexProfile _selected;

        public PetDexView()
        {
            InitializeComponent();
            // Seeds the selection from the loadout the store currently holds, so the gallery opens
            // on that pet.
            _selected = PetDexContent.ProfileFor(_store.SelectedLoadout);
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            BuildGallery();
            ShowDetail(_selected);
            SyncHeaderGlyphs();
            // Handlers are attached only after the first full render and only while the view is
            // loaded. Because Loaded can fire again after Unloaded, they are paired with removal
            // here rather than added in the constructor.
            _store.PropertyChanged += OnStoreChanged;
            _placement.PropertyChanged += OnStoreChanged;
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Mirrors the subscriptions in OnLoaded so that repeated load cycles do not stack
            // duplicate handlers on the shared stores.
            _store.PropertyChanged -= OnStoreChanged;
            _placement.PropertyChanged -= OnStoreChanged;
        }

        private void OnStoreChanged(object sender, PropertyChangedEventArgs e)
        {
            // The changed property name is ignored. Any change on either store triggers the same
            // full refresh, keeping _selected as it was.
            BuildGallery();
            ShowDetail(_selected);
            SyncHeaderGlyphs();
        }

        private void BuildGallery()
        {
            // Clearing first means each call replaces every tile, so the method can be rerun after
            // any selection or store change.
            PetGrid.Children.Clear();
            foreach (PetDexProfile profile in PetDexContent.Profiles)
                PetGrid.Children.Add(BuildTile(profile));
        }

        private Button BuildTile(PetDexProfile profile)
        {
            // Selection and deployment are independent. For example, clicking the cat tile while
            // the penguin is deployed highlights the cat but leaves the status dot on the penguin.
            bool selected = profile.Loadout.RawValue == _selected.Loadout.RawValue;
            bool deployed = IsDeployed(profile);

            var image = new Image
            {
                Width = 84, Height = 84,
                Stretch = System.Windows.Media.Stretch.Uniform,
                Source = LoadPortrait(profile.PortraitName)
            };
            // Nearest-neighbour scaling keeps hard pixel edges when the portrait is resized into
            // the 84-pixel box.
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);

            var nameText = new TextBlock
            {
                Text = profile.DisplayName, FontSize = 14, FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = new SolidColorBrush(selected
                    ? System.Windows.Media.Color.FromRgb(0xF7, 0xF8, 0xFA)
                    : System.Windows.Media.Color.FromRgb(0x94, 0xA9, 0xB2)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };
            var enText = new TextBlock
            {
                Text = profile.DisplayNameEn, FontSize = 10,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x6B, 0x7A, 0x92)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 2, 0, 0)
            };

            var stack = new StackPanel { Margin = new Thickness(8, 10, 8, 10) };
            var portraitHolder = new Grid();
            portraitHolder.Children.Add(image);
            // The dot shares the portrait's grid cell and overlays its top-right corner. At most
            // one tile gets it, since IsDeployed matches only the store's single loadout.
            if (deployed)
            {
                var dot = new System.Windows.Controls.Border
                {
                    Width = 9, Height = 9, CornerRadius = new CornerRadius(5),
                    Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x13, 0xDD, 0xEC)),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    VerticalAlignment = System.Windows.VerticalAlignment.Top,
                    Margin = new Thickness(0, 2, 2, 0)
                };
                portraitHolder.Children.Add(dot);
            }
            stack.Children.Add(portraitHolder);
            stack.Children.Add(nameText);
            stack.Children.Add(enText);

            // Tag carries the profile so OnTileClicked can recover it directly from the sender.
            var button = new Button
            {
                Width = 96, Height = 150,
                Margin = new Thickness(0, 0, 8, 8),
                Padding = new Thickness(0),
                Background = new SolidColorBrush(selected
                    ? System.Windows.Media.Color.FromArgb(0x22, 0x13, 0xDD, 0xEC)
                    : System.Windows.Media.Color.FromArgb(0xF0, 0x12, 0x17, 0x20)),
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(selected
                    ? System.Windows.Media.Color.FromRgb(0x13, 0xDD, 0xEC)
                    : System.Windows.Media.Color.FromArgb(0x1F, 0xFF, 0xFF, 0xFF)),
                Content = stack,
                Tag = profile
            };
            button.Click += OnTileClicked;
            return button;
        }

        private void OnTileClicked(object sender, RoutedEventArgs e)
        {
            // Only the local selection changes here; the store is untouched until Deploy is
            // clicked. The gallery is rebuilt just to move the highlight, and the header glyphs
            // need no sync.
            if (sender is Button button && button.Tag is PetDexProfile profile)
            {
                _selected = profile;
                BuildGallery();
                ShowDetail(profile);
            }
        }

        private void ShowDetail(PetDexProfile profile)
        {
            DetailPortrait.Source = LoadPortrait(profile.PortraitName);
            DetailNameEn.Text = profile.DisplayNameEn;
            DetailName.Text = profile.DisplayName;
            DetailSubtitle.Text = profile.Subtitle;
            DetailSummary.Text = profile.Summary;

            // A deployed profile gets a disabled, dimmed deploy button and a visible undeploy
            // button. Otherwise undeploy is collapsed and deploy is fully enabled.
            bool deployed = IsDeployed(profile);
            DeployButton.Content = deployed ? "已部署" : "部署到桌面";
            DeployButton.IsEnabled = !deployed;
            DeployButton.Opacity = deployed ? 0.55 : 1;
            UndeployButton.Visibility = deployed ? Visibility.Visible : Visibility.Collapsed;

            // Four fixed attribute rows with a divider between each pair give seven children.
            DetailAttrs.Children.Clear();
            DetailAttrs.Children.Add(BuildAttrRow("栖居偏好", profile.Habitat));
            DetailAttrs.Children.Add(BuildDivider());
            DetailAttrs.Children.Add(BuildAttrRow("性格", profile.Personality));
            DetailAttrs.Children.Add(BuildDivider());
            DetailAttrs.Children.Add(BuildAttrRow("招牌动作", profile.SignatureMove));
            DetailAttrs.Children.Add(BuildDivider());
            DetailAttrs.Children.Add(BuildAttrRow("部署建议", profile.DeploymentHint));

            DetailLore.Children.Clear();
            // A divider precedes every lore row except the first, so three lore lines give five
            // children and an empty list leaves the panel empty.
            for (int i = 0; i < profile.Lore.Count; i++)
            {
                if (i > 0) DetailLore.Children.Add(BuildDivider());
                DetailLore.Children.Add(BuildAttrRow(profile.Lore[i].Title, profile.Lore[i].Value));
            }
        }

        /// <summary>
        /// Builds a two-column row: a fixed 76-pixel label column, and a star column that takes the
        /// remaining width and lets the value wrap.
        /// </summary>
        private static FrameworkElement BuildAttrRow(string label, string value)
        {
            var grid = new Grid { Margin = new Thickness(0, 10, 0, 10) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(76) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var labelText = new TextBlock
            {
                Text = label, FontSize = 11,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x94, 0xA9, 0xB2)),
                VerticalAlignment = System.Windows.VerticalAlignment.Top
            };
            var valueText = new TextBlock
            {
                Text = value, FontSize = 13,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE3, 0xE8, 0xEF)),
                TextWrapping = TextWrapping.Wrap, LineHeight = 19
            };
            Grid.SetColumn(labelText, 0);
            Grid.SetColumn(valueText, 1);
            grid.Children.Add(labelText);
            grid.Children.Add(valueText);
            return grid;
        }

        /// <summary>
        /// Creates a new one-pixel border on each call, because a WPF element can have only one
        /// parent and so cannot be reused across rows.
        /// </summary>
        private static FrameworkElement BuildDivider() =>
            new System.Windows.Controls.Border
            {
                Height = 1,
                Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x1A, 0xFF, 0xFF, 0xFF))
            };

        /// <summary>True when the profile is the selected loadout and the pet is visible.</summary>
        private bool IsDeployed(PetDexProfile profile) =>
            profile.Loadout.RawValue == _store.SelectedLoadout.RawValue && _store.IsPetVisible;

        /// <summary>
        /// Copies the locally selected loadout into the store before making it visible, so
        /// deploying replaces whichever pet was active. Any resulting PropertyChanged from the
        /// store then drives the refresh that updates the buttons and tile dot.
        /// </summary>
        private void OnDeployClicked(object sender, RoutedEventArgs e)
        {
            _store.SelectedLoadout = _selected.Loadout;
            _store.IsPetVisible = true;
        }

        /// <summary>
        /// Hides the pet but keeps SelectedLoadout, so IsDeployed becomes false for every profile.
        /// </summary>
        private void OnUndeployClicked(object sender, RoutedEventArgs e) => _store.IsPetVisible = false;

        /// <summary>
        /// Flips visibility for the store's loadout, which may differ from the profile shown in the
        /// detail pane.
        /// </summary>
        private void OnToggleVisibility(object sender, RoutedEventArgs e) => _store.IsPetVisible = !_store.IsPetVisible;

        private void OnTogglePlacement(object sender, RoutedEventArgs e) => _placement.Toggle();

        /// <summary>
        /// Each glyph is picked from the current store flag, so calling this after any store change
        /// keeps the header toggles in step.
        /// </summary>
        private void SyncHeaderGlyphs()
        {
            VisibilityGlyph.Text = _store.IsPetVisible ? "\uE7B3" : "\uED1A";
            PlacementGlyph.Text = _placement.IsPlacementMode ? "\uE73E" : "\uE7C2";
        }

        /// <summary>
        /// Loads the portrait PNG from
        /// `PetResources/PetEngineRuntime/portraits/<name>.png`. Returns
        /// null on a missing or unreadable file.
        /// </summary>
        private static BitmapImage LoadPortrait(string portraitName)
        {
            try
            {
                string path = System.IO.Path.Combine(System.AppContext.BaseDirectory,
                    "PetResources", "PetEngineRuntime", "portraits", portraitName + ".png");
                // A missing file returns null without logging, and an Image given a null source
                // shows nothing. Only failures while building or decoding the bitmap reach the
                // catch.
                if (!System.IO.File.Exists(path)) return null;
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the whole file during EndInit, so no file handle is held
                // afterwards. Freeze then makes the bitmap immutable. Every call still reads from
                // disk, so each full refresh reloads all portraits.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(path, UriKind.Absolute);
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
            catch (Exception ex)
            {
                // Logs the portrait name with the exception message. Returning null keeps one bad
                // file from breaking the whole gallery render.
                Logger.Warn($"petdex_portrait_load_failed name={portraitName} err={ex.Message}");
                return null;
            }
        }
    }
}
