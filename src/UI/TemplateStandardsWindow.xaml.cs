/*
 * Shows a template manifest, passed in ready-parsed, as checked boxes grouped under headers with
 * item counts, one section per kind of standard, and remembers for each box a category code and
 * the name to import. Import gathers the ticked boxes into a TemplateImportSelection by code,
 * downloads the template file to the local cache shared with the harvest window (reusing a
 * non-empty copy), then fills App.ImportHandler and raises App.ImportEvent before closing. If the
 * manifest yields no rows, a placeholder is shown and all three action buttons are disabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RevKit.Services;

namespace RevKit.UI
{
    // The standards window: renders the template's manifest as tickable rows, grouped by kind, and
    // on Import hands the chosen names (against the reference project we just materialised) to the
    // command.
    public partial class TemplateStandardsWindow : Window
    {
        // What a row represents, so the right harvest bucket gets filled on import.
        private sealed class Row
        {
            public CheckBox Cb;
            /// <summary>
            /// Must match a case in BuildSelection; a row with any other code is never imported.
            /// </summary>
            public string Cat = "";   // vt|view|sheet|tb|fam|mat|fill|text|dim|line|obj
            /// <summary>
            /// Can differ from the box's label: sheets show "number — name" but are keyed by
            /// number.
            /// </summary>
            public string Key = "";   // the Revit name
        }

        /// <summary>
        /// Rows in display order, one per checkbox added to Body.
        /// </summary>
        private readonly List<Row> _rows = new List<Row>();
        private readonly CloudTemplateInfo _info;
        private readonly CloudBackendClient _client;

        public TemplateStandardsWindow(CloudTemplateInfo info, TemplateManifest m, CloudBackendClient client)
        {
            InitializeComponent();
            ThemeManager.Apply(this);
            _info = info;
            _client = client;

            // A nameless template falls back to a generic title; the subtitle starts with "Revit "
            // and the version only when the manifest gives one.
            TitleText.Text = string.IsNullOrWhiteSpace(info.Name) ? "Template standards" : info.Name;
            var sub = new List<string>();
            if (!string.IsNullOrWhiteSpace(m.RevitVersion)) sub.Add("Revit " + m.RevitVersion);
            sub.Add("tick what to import into the current project");
            SubtitleText.Text = string.Join("  ·  ", sub);

            // Standards a template carries — options before content.
            AddSection("View templates",   "vt",   m.ViewTemplates.Select(i => i.Name));
            // Views are split by exact Kind string into four sections that all feed the "view"
            // bucket; views with any other Kind are not listed.
            AddSection("Drafting views",   "view", m.Views.Where(v => v.Kind == "DraftingView").Select(i => i.Name));
            AddSection("Detail views",     "view", m.Views.Where(v => v.Kind == "DetailView").Select(i => i.Name));
            AddSection("Legends",          "view", m.Views.Where(v => v.Kind == "Legend").Select(i => i.Name));
            AddSection("Schedules",        "view", m.Views.Where(v => v.Kind == "Schedule").Select(i => i.Name));
            AddSectionSheets(m.Sheets);
            AddSection("Title blocks",     "tb",   m.TitleBlocks.Select(i => i.Name));
            AddSection("Families",         "fam",  m.Families.Select(i => i.Name));
            // Graphic standards are plain name lists, passed straight to AddSection.
            var g = m.GraphicStandards;
            AddSection("Materials",        "mat",  g.Materials);
            AddSection("Fill patterns",    "fill", g.FillPatterns);
            AddSection("Text types",       "text", g.TextTypes);
            AddSection("Dimension types",  "dim",  g.DimensionTypes);
            AddSection("Line styles",      "line", g.LineStyles);
            AddSection("Object styles",    "obj",  g.ObjectStyles);

            if (_rows.Count == 0)
            {
                Body.Children.Add(new TextBlock
                {
                    Text = "No catalogued standards.",
                    Foreground = Brush("Brush.TextMuted"),
                    Margin = new Thickness(2, 6, 0, 0)
                });
                // With nothing listed, Import would only ever report an empty selection, so the
                // buttons are turned off.
                SelectAllButton.IsEnabled = ClearAllButton.IsEnabled = ImportButton.IsEnabled = false;
            }
        }

        private void AddSection(string title, string cat, IEnumerable<string> items)
        {
            // Blank names are dropped before counting, so the header count equals the rows added;
            // duplicate names still get one row each.
            var names = items.Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
            if (names.Count == 0) return;
            AddHeader($"{title}  ({names.Count})");
            foreach (var n in names) AddRow(cat, n, n);
        }

        private void AddSectionSheets(IEnumerable<SheetItem> sheets)
        {
            // A null sheet list is treated as empty, adding no header.
            var list = (sheets ?? Enumerable.Empty<SheetItem>()).ToList();
            if (list.Count == 0) return;
            AddHeader($"Sheets  ({list.Count})");
            foreach (var s in list)
            {
                // Sheet "A101" named "Plan" shows "A101 — Plan" with key "A101"; without a number
                // both label and key are the name.
                var display = string.IsNullOrWhiteSpace(s.Number) ? s.Name : s.Number + " — " + s.Name;
                // The sheet number is the key the harvest resolves; a sheet without one falls back to its name.
                var key = string.IsNullOrWhiteSpace(s.Number) ? s.Name : s.Number;
                AddRow("sheet", key, display);
            }
        }

        /// <summary>
        /// Only the first element added to Body, always a header, gets no top margin; later headers
        /// get 12 to separate sections.
        /// </summary>
        private void AddHeader(string text) => Body.Children.Add(new TextBlock
        {
            Text = text,
            FontWeight = FontWeights.SemiBold,
            FontSize = 13,
            Foreground = Brush("Brush.Accent"),
            Margin = new Thickness(0, _rows.Count == 0 && Body.Children.Count == 0 ? 0 : 12, 0, 5)
        });

        private void AddRow(string cat, string key, string display)
        {
            // Every row starts ticked, so an untouched Import takes everything listed.
            var cb = new CheckBox
            {
                Content = display,
                IsChecked = true,
                Foreground = Brush("Brush.Text"),
                Margin = new Thickness(6, 2, 0, 2)
            };
            Body.Children.Add(cb);
            _rows.Add(new Row { Cb = cb, Cat = cat, Key = key });
        }

        /// <summary>
        /// No filter exists here, so these act on every row.
        /// </summary>
        private void SelectAll_Click(object sender, RoutedEventArgs e) { foreach (var r in _rows) r.Cb.IsChecked = true; }
        private void ClearAll_Click(object sender, RoutedEventArgs e) { foreach (var r in _rows) r.Cb.IsChecked = false; }

        // Download the reference project, then hand the picks to the command and close. The command
        // pulls only the ticked items from it into the host project.
        private async void Import_Click(object sender, RoutedEventArgs e)
        {
            // The selection is built first so an empty pick is rejected before the availability
            // and download checks.
            var sel = BuildSelection();
            if (sel.TotalRequested == 0) { StatusText.Text = "Tick at least one item to import."; return; }
            if (App.ImportHandler == null || App.ImportEvent == null)
            {
                StatusText.Text = "Import isn't available in this session.";
                return;
            }

            // The button stays disabled until a failure path re-enables it or the window closes
            // after raising the event.
            ImportButton.IsEnabled = false;
            StatusText.Text = "Preparing the reference project…";
            try
            {
                var path = await EnsureDownloadedAsync();
                if (path == null)
                {
                    StatusText.Text = "Couldn't download the reference project. Try again.";
                    ImportButton.IsEnabled = true;
                    return;
                }

                // All three inputs are set before Raise because the command reads them when the
                // event runs.
                App.ImportHandler.SourcePath = path;
                App.ImportHandler.TemplateName = _info.Name;
                App.ImportHandler.Selection = sel;
                App.ImportEvent.Raise();
                DialogResult = true;
                Close();
            }
            catch (CloudAuthException)
            {
                // Clears the shared client for later windows; this window keeps its own reference,
                // so retrying still uses the expired one.
                CloudSession.Client = null;
                StatusText.Text = "Your cloud session has expired. Close and click Refresh to sign in again.";
                ImportButton.IsEnabled = true;
            }
            catch (Exception ex)
            {
                StatusText.Text = "Import failed: " + ex.Message;
                ImportButton.IsEnabled = true;
            }
        }

        private TemplateImportSelection BuildSelection()
        {
            var sel = new TemplateImportSelection();
            // IsChecked is a nullable bool; only true counts, so null is treated as unticked.
            foreach (var r in _rows.Where(r => r.Cb.IsChecked == true))
            {
                switch (r.Cat)
                {
                    case "vt":    sel.ViewTemplates.Add(r.Key); break;
                    case "view":  sel.Views.Add(r.Key); break;
                    case "sheet": sel.Sheets.Add(r.Key); break;
                    case "tb":    sel.TitleBlocks.Add(r.Key); break;
                    case "fam":   sel.Families.Add(r.Key); break;
                    case "mat":   sel.Materials.Add(r.Key); break;
                    case "fill":  sel.FillPatterns.Add(r.Key); break;
                    case "text":  sel.TextTypes.Add(r.Key); break;
                    case "dim":   sel.DimensionTypes.Add(r.Key); break;
                    case "line":  sel.LineStyles.Add(r.Key); break;
                    case "obj":   sel.ObjectStyles.Add(r.Key); break;
                }
            }
            return sel;
        }

        private async Task<string> EnsureDownloadedAsync()
        {
            var dir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RevKit", "cloud-cache", "templates");
            // Same folder and naming as the harvest window's cache, so one template id maps to one
            // file for both.
            var path = System.IO.Path.Combine(dir, SafeName(_info.Id) + ".rvt");
            if (System.IO.File.Exists(path) && new System.IO.FileInfo(path).Length > 0) return path;

            // The second tuple element is ignored; a failed download returns null.
            var (ok, _) = await _client.DownloadTemplateToFileAsync(_info.Id, path);
            return ok ? path : null;
        }

        /// <summary>
        /// Each invalid file-name character becomes "_", e.g. "x:y" gives "x_y"; a null id becomes
        /// "template".
        /// </summary>
        private static string SafeName(string s) =>
            string.Join("_", (s ?? "template").Split(System.IO.Path.GetInvalidFileNameChars()));

        /// <summary>
        /// Looks up a theme brush by key; FindResource throws if the key is not found.
        /// </summary>
        private Brush Brush(string key) => (Brush)FindResource(key);
        /// <summary>
        /// Closing here leaves DialogResult unset, so ShowDialog returns false.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
