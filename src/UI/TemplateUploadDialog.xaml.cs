/*
 * Dialog that lets the user pick which categories of a template manifest to keep, and name the
 * result. The constructor labels each checkbox with its item count from the incoming manifest and
 * disables empty categories. Upload_Click copies the ticked parts of the stored manifest into a
 * new one. After a true DialogResult, the caller reads that manifest from FilteredManifest, along
 * with TemplateName and Description. Cancel sets DialogResult to false and leaves those properties
 * at their empty defaults.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RevKit.Models;
using RevKit.Services;

namespace RevKit.UI
{
    /// <summary>
    /// Checkboxes over the discovered manifest; the result is a filtered manifest.
    /// </summary>
    public partial class TemplateUploadDialog : Window
    {
        public string TemplateName { get; private set; } = "";
        public string Description { get; private set; } = "";
        public TemplateManifest FilteredManifest { get; private set; } = new TemplateManifest();

        private readonly TemplateManifest _m;

        public TemplateUploadDialog(TemplateManifest manifest, string defaultName)
        {
            InitializeComponent();
            Services.ThemeManager.Apply(this);
            _m = manifest;

            SubtitleText.Text = string.IsNullOrWhiteSpace(manifest.ProjectName)
                ? "Choose what to include"
                : $"From “{manifest.ProjectName}”";
            // With no default name, the project name is used instead. That may itself be empty,
            // which Upload_Click then rejects.
            NameBox.Text = string.IsNullOrWhiteSpace(defaultName) ? manifest.ProjectName : defaultName;

            var g = _m.GraphicStandards;
            // One checkbox covers all six graphic sub-lists together. For example, 4 materials and
            // 2 line styles with the rest empty give a count of 6.
            int stds = g.Materials.Count + g.LineStyles.Count + g.ObjectStyles.Count
                     + g.FillPatterns.Count + g.TextTypes.Count + g.DimensionTypes.Count;

            Setup(ChkViewTemplates, "View templates", _m.ViewTemplates.Count);
            // Views are split across four checkboxes by their Kind string. A view whose Kind is
            // none of these four is counted by no checkbox and is never kept.
            Setup(ChkDrafting, "Drafting views", _m.Views.Count(v => v.Kind == "DraftingView"));
            Setup(ChkDetail, "Detail views", _m.Views.Count(v => v.Kind == "DetailView"));
            Setup(ChkLegend, "Legends", _m.Views.Count(v => v.Kind == "Legend"));
            Setup(ChkSchedule, "Schedules", _m.Views.Count(v => v.Kind == "Schedule"));
            Setup(ChkSheets, "Sheets", _m.Sheets.Count);
            Setup(ChkTitleBlocks, "Title blocks", _m.TitleBlocks.Count);
            Setup(ChkFamilies, "Families", _m.Families.Count);
            Setup(ChkGraphics, "Graphic standards (materials, line/object styles, patterns, text, dims)", stds);
        }

        /// <summary>
        /// Labels a checkbox as, for example, "Sheets  (3)". A count of 0 unticks and disables the
        /// box so its category cannot be included. A nonzero count leaves the checked state set in
        /// XAML unchanged.
        /// </summary>
        private static void Setup(CheckBox cb, string label, int count)
        {
            cb.Content = $"{label}  ({count})";
            if (count == 0)
            {
                cb.IsChecked = false;
                cb.IsEnabled = false;
            }
        }

        private void Upload_Click(object sender, RoutedEventArgs e)
        {
            // A blank or whitespace-only name keeps the dialog open with DialogResult unset.
            if (string.IsNullOrWhiteSpace(NameBox.Text))
            {
                MessageBox.Show("Give the template a name.", "RevKit");
                return;
            }

            // Starting from a fresh manifest means unticked categories keep whatever default a new
            // TemplateManifest gives them.
            var f = new TemplateManifest
            {
                ProjectName = _m.ProjectName,
                RevitVersion = _m.RevitVersion
            };

            if (IsOn(ChkViewTemplates)) f.ViewTemplates = _m.ViewTemplates;

            var views = new List<ManifestItem>();
            // Views are added in category order (drafting, detail, legend, schedule), not in their
            // order in the source list.
            if (IsOn(ChkDrafting)) views.AddRange(_m.Views.Where(v => v.Kind == "DraftingView"));
            if (IsOn(ChkDetail)) views.AddRange(_m.Views.Where(v => v.Kind == "DetailView"));
            if (IsOn(ChkLegend)) views.AddRange(_m.Views.Where(v => v.Kind == "Legend"));
            if (IsOn(ChkSchedule)) views.AddRange(_m.Views.Where(v => v.Kind == "Schedule"));
            // Views is always assigned, even as an empty list when no view box is ticked.
            f.Views = views;

            if (IsOn(ChkSheets)) f.Sheets = _m.Sheets;
            if (IsOn(ChkTitleBlocks)) f.TitleBlocks = _m.TitleBlocks;
            if (IsOn(ChkFamilies)) f.Families = _m.Families;
            if (IsOn(ChkGraphics)) f.GraphicStandards = _m.GraphicStandards;

            FilteredManifest = f;
            TemplateName = NameBox.Text.Trim();
            // The null check lets a null Text fall back to an empty description.
            Description = DescBox.Text?.Trim() ?? "";
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// IsChecked is a nullable bool, so an indeterminate (null) box counts as off.
        /// </summary>
        internal static bool IsOn(CheckBox cb) => cb.IsChecked == true;
    }
}
