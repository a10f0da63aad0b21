/*
 * Lists the signed-in user's cloud projects and, when one is chosen, reads its manifest JSON into
 * one row per family, ordered by kind then name, with a category filter built from the distinct
 * kinds. Ticks, the filter and the bulk collection box all edit or read the same row list, and the
 * status line is recomputed from it after each change. Transfer downloads the project to a local
 * cache, or reuses a non-empty cached copy, then fills App.HarvestHandler and raises
 * App.HarvestEvent before closing. A CloudAuthException on any cloud call clears the shared
 * CloudSession.Client.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using RevKit.Services;

namespace RevKit.UI
{
    /// <summary>
    /// Selective harvest of a project's loadable families into the library. Reads the project's
    /// manifest (no download) to list its families with their Revit categories, then hands the
    /// picks (name + library folder) to the Revit thread to pull from the project file.
    /// </summary>
    public partial class HarvestFamiliesWindow : Window
    {
        /// <summary>
        /// Sentinel first entry of the category filter; ApplyFilter treats it, or no selection, as
        /// no filtering.
        /// </summary>
        private const string AllCategories = "All categories";

        private readonly CloudBackendClient _client;
        /// <summary>
        /// Every family of the selected project, whether visible or not.
        /// </summary>
        private List<CloudTemplateInfo> _projects = new List<CloudTemplateInfo>();
        private List<HarvestFamilyRow> _rows = new List<HarvestFamilyRow>();
        /// <summary>
        /// Either the same list instance as _rows when unfiltered, or a filtered copy;
        /// RefreshStatus compares the two counts to word the status.
        /// </summary>
        private List<HarvestFamilyRow> _view = new List<HarvestFamilyRow>();

        /// <summary>The cloud's collection folder names, for the shared library to choose from.</summary>
        public ObservableCollection<string> Collections { get; } = new ObservableCollection<string>();

        /// <summary>
        /// The client is captured once here, so a later sign-in is not seen by an open window;
        /// every cloud action checks it for null first.
        /// </summary>
        public HarvestFamiliesWindow()
        {
            InitializeComponent();
            ThemeManager.Apply(this);
            DataContext = this;
            _client = CloudSession.Client;
            Loaded += async (_, __) => await LoadAsync();
        }

        private async Task LoadAsync()
        {
            if (_client == null) { StatusText.Text = "Sign in to the cloud first."; return; }
            try
            {
                _projects = await _client.ListTemplatesAsync();
                ProjectCombo.ItemsSource = _projects;
                // Selecting index 0 raises ProjectCombo_Changed, so the first project's families
                // load without a click.
                if (_projects.Count > 0) ProjectCombo.SelectedIndex = 0;
                foreach (var c in await _client.GetCollectionsAsync()) Collections.Add(c);
                BulkCollection.ItemsSource = Collections;
            }
            catch (CloudAuthException)
            {
                // Clearing the shared client makes later windows ask for a new sign-in; this
                // window keeps its own reference.
                CloudSession.Client = null;
                StatusText.Text = "Your session expired — reopen after signing in again.";
            }
            catch (Exception ex) { StatusText.Text = "Couldn't load projects: " + ex.Message; }
        }

        /// <summary>
        /// Rows and list are cleared before the await so a previous project's families are not
        /// shown while the new manifest loads.
        /// </summary>
        private async void ProjectCombo_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (!(ProjectCombo.SelectedItem is CloudTemplateInfo t) || _client == null) return;
            _rows = new List<HarvestFamilyRow>();
            FamilyList.ItemsSource = null;
            StatusText.Text = "Loading families…";
            try
            {
                var json = await _client.GetTemplateManifestAsync(t.Id);
                // Blank JSON or a manifest without families gives no rows, which ApplyFilter
                // reports as a project with no loadable families.
                var m = string.IsNullOrWhiteSpace(json) ? null : JsonConvert.DeserializeObject<TemplateManifest>(json);
                var fams = m?.Families ?? new List<ManifestItem>();
                _rows = fams.OrderBy(f => f.Kind).ThenBy(f => f.Name)
                            .Select(f => new HarvestFamilyRow { Name = f.Name, Category = f.Kind })
                            .ToList();

                // Case-insensitive Distinct keeps one filter entry for "Doors" and "doors";
                // families with a blank kind get no entry but still show under All categories.
                var cats = _rows.Select(r => r.Category).Where(c => !string.IsNullOrWhiteSpace(c))
                                .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(c => c);
                CategoryFilter.ItemsSource = new List<string> { AllCategories }.Concat(cats).ToList();
                // Replacing the items and selecting the sentinel raises CategoryFilter_Changed,
                // which fills the list and the status.
                CategoryFilter.SelectedIndex = 0;
            }
            catch (CloudAuthException)
            {
                CloudSession.Client = null;
                StatusText.Text = "Your session expired.";
            }
            catch (Exception ex) { StatusText.Text = "Couldn't load families: " + ex.Message; }
        }

        private void ApplyFilter()
        {
            if (_rows.Count == 0) { _view = new List<HarvestFamilyRow>(); FamilyList.ItemsSource = null;
                StatusText.Text = "This project has no loadable families."; return; }
            // SelectedItem is null while the filter's items are being replaced, which falls
            // through to showing all rows.
            var sel = CategoryFilter.SelectedItem as string;
            _view = string.IsNullOrEmpty(sel) || sel == AllCategories
                ? _rows
                : _rows.Where(r => string.Equals(r.Category, sel, StringComparison.OrdinalIgnoreCase)).ToList();
            FamilyList.ItemsSource = _view;
            RefreshStatus();
        }

        private void CategoryFilter_Changed(object sender, SelectionChangedEventArgs e) => ApplyFilter();

        /// <summary>
        /// Ticks count over all rows, not only visible ones; e.g. 40 families, 12 shown, 3 ticked
        /// gives "showing 12 of 40 families — 3 selected.".
        /// </summary>
        private void RefreshStatus()
        {
            // Leaves the "no loadable families" message from ApplyFilter in place.
            if (_rows.Count == 0) return;
            var picked = _rows.Count(r => r.IsChecked);
            var shown = _view.Count == _rows.Count ? $"{_rows.Count} families" : $"showing {_view.Count} of {_rows.Count} families";
            StatusText.Text = picked > 0 ? $"{shown} — {picked} selected." : shown + ".";
        }

        /// <summary>
        /// Only visible rows change; ticks on rows hidden by the filter are kept.
        /// </summary>
        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var r in _view) r.IsChecked = true;
            RefreshStatus();
        }

        private void ClearAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var r in _view) r.IsChecked = false;
            RefreshStatus();
        }

        private void ApplyBulk_Click(object sender, RoutedEventArgs e)
        {
            // Empty box text clears the collection on the targets.
            var collection = BulkCollection.Text?.Trim() ?? "";
            // Ticked rows if any, else the visible (filtered) rows.
            var targets = _rows.Where(r => r.IsChecked).ToList();
            if (targets.Count == 0) targets = _view;
            foreach (var r in targets) r.Collection = collection;
        }

        /// <summary>
        /// Picks are every ticked row, including rows hidden by the filter; the button stays
        /// disabled from download start until a failure re-enables it or the window closes.
        /// </summary>
        private async void Transfer_Click(object sender, RoutedEventArgs e)
        {
            if (_client == null) { StatusText.Text = "Sign in first."; return; }
            if (!(ProjectCombo.SelectedItem is CloudTemplateInfo t)) { StatusText.Text = "Pick a project."; return; }
            if (App.HarvestHandler == null || App.HarvestEvent == null)
            {
                StatusText.Text = "Harvest isn't available in this session."; return;
            }

            var picks = _rows.Where(r => r.IsChecked)
                .Select(r => new FamilyPick { Name = r.Name, Collection = (r.Collection ?? "").Trim() })
                .ToList();
            if (picks.Count == 0) { StatusText.Text = "Tick at least one family."; return; }

            TransferBtn.IsEnabled = false;
            // One pick reads "1 family", more read "N families".
            StatusText.Text = $"Preparing {picks.Count} famil{(picks.Count == 1 ? "y" : "ies")} — downloading the project…";
            try
            {
                var path = await EnsureDownloadedAsync(t.Id);
                if (path == null) { StatusText.Text = "Couldn't download the project."; TransferBtn.IsEnabled = true; return; }

                // The handler's inputs must be set before Raise, since the Revit side reads them
                // when the event runs after this window has closed.
                App.HarvestHandler.SourcePath = path;
                App.HarvestHandler.ProjectName = t.Name;
                App.HarvestHandler.Picks = picks;
                App.HarvestEvent.Raise();
                DialogResult = true;
                Close();
            }
            catch (CloudAuthException)
            {
                CloudSession.Client = null;
                StatusText.Text = "Your session expired.";
                TransferBtn.IsEnabled = true;
            }
            catch (Exception ex) { StatusText.Text = "Transfer failed: " + ex.Message; TransferBtn.IsEnabled = true; }
        }

        /// <summary>
        /// The Revit side opens the project from disk, so this downloads it into the local cache,
        /// reusing a cached copy when one is already there.
        /// </summary>
        private async Task<string> EnsureDownloadedAsync(string templateId)
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RevKit", "cloud-cache", "templates");
            // Each invalid file-name character in the id becomes "_", e.g. "a:b" gives "a_b.rvt";
            // the folder and naming match the standards window, so either window reuses the
            // other's download.
            var path = Path.Combine(dir, string.Join("_", templateId.Split(Path.GetInvalidFileNameChars())) + ".rvt");
            if (File.Exists(path) && new FileInfo(path).Length > 0) return path;
            // The second tuple element is ignored; a failed download returns null.
            var (ok, _) = await _client.DownloadTemplateToFileAsync(templateId, path);
            return ok ? path : null;
        }

        /// <summary>
        /// Closing without setting DialogResult makes ShowDialog return false.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
    }
}
