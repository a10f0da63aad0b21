/*
 * Drives the Explorer pane. The library part lists the .rfa files of the folder picked in a tree,
 * which is built from the saved folder list. Favourites and recents are lists of file paths read
 * from their managers and wrapped as FamilyItem. Every family placed, local or downloaded, goes
 * through Place, which hands the item to a shared handler and raises its event. The cloud part
 * reads CloudSession.Client fresh on each action, and a refused session clears that client and
 * shows the sign-in panel again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json;
using RevKit.Services;
using RevKit.UI;

namespace RevKit
{
    /// <summary>
    /// The Explorer pane: the family folders, favourites, recents, the cloud's templates and Family
    /// Library, and the licence strip. Double-clicking a family places it through App.PlaceEvent.
    /// </summary>
    public partial class FamiliesBrowserPanel : UserControl
    {
        private readonly FavoritesManager _favorites = new FavoritesManager();
        private readonly RecentManager _recents = new RecentManager();

        public FamiliesBrowserPanel()
        {
            // InitializeComponent has to run first, since every later step sets properties on the
            // controls it creates.
            InitializeComponent();
            ThemeManager.Apply(this);
            TutorialPanel.Visibility = SettingsManager.IsTutorialDone() ? Visibility.Collapsed : Visibility.Visible;
            LoadTree();
            LoadFavorites();
            ShowLicence();
        }

        // --- library ---------------------------------------------------------------------------

        private void LoadTree() => FolderTree.ItemsSource = FolderNode.Scan(SettingsManager.LoadFolders());

        private void FolderTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Only .rfa files directly in the selected folder are listed, sorted by path. If the
            // selection is not a FolderNode, or its folder no longer exists, the list is cleared
            // by setting its source to null.
            FamilyList.ItemsSource = e.NewValue is FolderNode node && Directory.Exists(node.FullPath)
                ? Directory.GetFiles(node.FullPath, "*.rfa").OrderBy(p => p).Select(p => new FamilyItem { Path = p }).ToList()
                : null;
        }

        private void FamilyList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if ((sender as ListBox)?.SelectedItem is FamilyItem item) Place(item);
        }

        private static void Place(FamilyItem item)
        {
            // Without both a handler and an event there is nothing to run placement, so the
            // request is dropped silently. The item is stored on the handler before raising, so it
            // is already there when the handler runs.
            if (App.PlaceHandler == null || App.PlaceEvent == null) return;
            App.PlaceHandler.FamilyItem = item;
            App.PlaceEvent.Raise();
        }

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new SettingsWindow(SettingsManager.LoadFolders()) { Owner = Window.GetWindow(this) };
            // The folders are saved and the tree rebuilt only when the settings dialog returns
            // true.
            if (dlg.ShowDialog() != true) return;
            SettingsManager.SaveFolders(dlg.Folders);
            LoadTree();
        }

        private void TutorialDone_Click(object sender, RoutedEventArgs e)
        {
            SettingsManager.MarkTutorialDone();
            TutorialPanel.Visibility = Visibility.Collapsed;
        }

        // --- favourites and recents ------------------------------------------------------------

        private void LoadFavorites() => FavoritesList.ItemsSource = _favorites.LoadFavorites().Select(p => new FamilyItem { Path = p }).ToList();

        private void ToggleFavorite_Click(object sender, RoutedEventArgs e)
        {
            if (!(FamilyList.SelectedItem is FamilyItem item)) return;
            var list = _favorites.LoadFavorites();
            // Remove both tests and acts, so one button toggles. A path already listed is removed,
            // otherwise it is added. Example: with favourites [a, b], selecting b gives [a], while
            // selecting c gives [a, b, c].
            if (!list.Remove(item.Path)) list.Add(item.Path);
            _favorites.SaveFavorites(list);
            LoadFavorites();
        }

        private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from the lists inside the tabs, so only changes raised
            // by Tabs itself count. Recents are reloaded from the manager each time the third tab
            // is selected.
            if (e.OriginalSource == Tabs && Tabs.SelectedIndex == 2)
                RecentList.ItemsSource = _recents.LoadRecents().Select(p => new FamilyItem { Path = p }).ToList();
        }

        // --- cloud -----------------------------------------------------------------------------

        private async void SignIn_Click(object sender, RoutedEventArgs e)
        {
            CloudStatus.Text = "Signing in…";
            try
            {
                // The e-mail is trimmed but the password is sent as typed. The password box is
                // cleared only after a successful sign-in. Exceptions from the request go to the
                // status line instead of escaping this async void handler.
                if (!await CloudSession.SignInAsync(EmailBox.Text.Trim(), PasswordBox.Password))
                {
                    CloudStatus.Text = "Sign-in failed: check your e-mail and password.";
                    return;
                }
                PasswordBox.Clear();
                await RefreshCloudAsync();
            }
            catch (Exception ex) { CloudStatus.Text = "Couldn't sign in: " + ex.Message; }
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshCloudAsync();

        private async System.Threading.Tasks.Task RefreshCloudAsync()
        {
            var client = CloudSession.Client;
            // The sign-in panel is visible exactly when there is no client.
            SignInPanel.Visibility = client == null ? Visibility.Visible : Visibility.Collapsed;
            if (client == null) { CloudStatus.Text = "Sign in to see the cloud's templates and families."; return; }
            try
            {
                TemplatesList.ItemsSource = await client.ListTemplatesAsync();
                // Cloud families are ordered by collection and then by name, so the families of
                // one collection sit together.
                CloudFamiliesList.ItemsSource = (await client.ListFamiliesAsync()).OrderBy(f => f.Collection).ThenBy(f => f.Name).ToList();
                CloudStatus.Text = "";
            }
            catch (CloudAuthException) { SessionExpired(); }
            catch (Exception ex) { CloudStatus.Text = "Couldn't load the cloud: " + ex.Message; }
        }

        private void SessionExpired()
        {
            // Clearing the shared client makes every other user of CloudSession see the signed-out
            // state too.
            CloudSession.Client = null;
            SignInPanel.Visibility = Visibility.Visible;
            CloudStatus.Text = "Your cloud session has expired. Sign in again.";
        }

        private async void TemplatesList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var client = CloudSession.Client;
            if (!(TemplatesList.SelectedItem is CloudTemplateInfo info) || client == null) return;
            try
            {
                var json = await client.GetTemplateManifestAsync(info.Id);
                // A manifest body that deserializes to null, such as the JSON literal null,
                // becomes an empty manifest, so the window gets an object.
                var manifest = JsonConvert.DeserializeObject<TemplateManifest>(json) ?? new TemplateManifest();
                new TemplateStandardsWindow(info, manifest, client) { Owner = Window.GetWindow(this) }.ShowDialog();
            }
            catch (CloudAuthException) { SessionExpired(); }
            catch (Exception ex) { CloudStatus.Text = "Couldn't open the template: " + ex.Message; }
        }

        private async void CloudFamiliesList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var client = CloudSession.Client;
            if (!(CloudFamiliesList.SelectedItem is CloudFamilyInfo fam) || client == null) return;
            // The file is named after the family, because Revit names a loaded family after its file.
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RevKit", "cloud-cache", "families", FamilyHarvestHandler.Sanitize(fam.Name) + ".rfa");
            try
            {
                // Downloads go to a fixed cache folder under local application data. A later
                // download of a family with the same sanitized name overwrites the earlier file.
                // On failure the reason is shown and nothing is placed. A successful download is
                // placed marked as IsCloud.
                var (ok, message) = await client.DownloadFamilyToFileAsync(fam.Id, path);
                if (!ok) { CloudStatus.Text = "Couldn't download the family: " + message; return; }
                Place(new FamilyItem { Path = path, IsCloud = true });
            }
            catch (CloudAuthException) { SessionExpired(); }
        }

        // --- licence ---------------------------------------------------------------------------

        private void ShowLicence()
        {
            bool licensed = LicenseGuard.IsLicensed;
            LicensedPanel.Visibility = licensed ? Visibility.Visible : Visibility.Collapsed;
            // The unlicensed panel and the purchase text share one visibility, the opposite of the
            // licensed panel's.
            UnlicensedPanel.Visibility = PurchaseText.Visibility = licensed ? Visibility.Collapsed : Visibility.Visible;
            LicenseText.Text = licensed ? $"Licensed to {LicenseGuard.UserName}, until {LicenseGuard.ExpiryDate}" : "";
        }

        private async void Activate_Click(object sender, RoutedEventArgs e)
        {
            if (!await LicenseGuard.ActivateAsync(KeyBox.Text))
                MessageBox.Show(Window.GetWindow(this), "The licence key was not accepted.", "RevKit");
            // The strip is redrawn whether or not the key was accepted.
            ShowLicence();
        }

        private void Logout_Click(object sender, RoutedEventArgs e)
        {
            LicenseGuard.Logout();
            ShowLicence();
        }

        /// <summary>
        /// UseShellExecute lets the shell open the address with its default handler instead of
        /// starting it as a program.
        /// </summary>
        private void Purchase_Click(object sender, RoutedEventArgs e)
            => Process.Start(new ProcessStartInfo(LicenseGuard.PurchaseUrl) { UseShellExecute = true });
    }
}
