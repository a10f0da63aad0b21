/*
 * Builds a local package folder for the family document open in Revit. On upload, it first makes
 * sure the family is saved to a file. It then gathers the name, category, version, description,
 * comma-separated tags and the current type's parameter values into FamilyMetadata, and asks for a
 * destination folder. A subfolder named after the family receives a copy of the .rfa, a preview
 * thumbnail written by EmbeddedPreviewGenerator, and an indented metadata.json. Failures in the
 * thumbnail or metadata step are shown but do not stop the package.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Navigation;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Microsoft.Win32;
using RevKit.Models;
using RevKit.Services;

namespace RevKit.UI
{
    public partial class UploadFamilyDialog : Window
    {
        private readonly UIApplication _uiApp;

        public UploadFamilyDialog(UIApplication uiApp)
        {
            InitializeComponent();
            Services.ThemeManager.Apply(this);
            _uiApp = uiApp;
        }

        private void BtnUpload_Click(object sender, RoutedEventArgs e)
        {
            var doc = _uiApp.ActiveUIDocument.Document;
            var path = doc.PathName;

            // An unsaved document has an empty PathName, so it must be saved to an .rfa before
            // there is a file to copy. Cancelling the save dialog ends the click with nothing
            // written.
            if (string.IsNullOrEmpty(path))
            {
                var dlg = new SaveFileDialog { Filter = "Revit Family (*.rfa)|*.rfa", FileName = doc.Title + ".rfa" };
                if (dlg.ShowDialog() == true)
                {
                    // The document is saved under the chosen name, replacing any file already
                    // there.
                    doc.SaveAs(dlg.FileName, new SaveAsOptions { OverwriteExistingFile = true });
                    path = dlg.FileName;
                }
                else return;
            }

            var famMgr = doc.FamilyManager;
            // Parameter values are read only for the family type currently selected in the family
            // manager.
            var type = famMgr.CurrentType;

            // Tags are split on commas and then trimmed. For example, "door, , fire" gives "door",
            // "" and "fire": the space-only entry is not empty at split time and only becomes
            // empty after Trim.
            var meta = new FamilyMetadata
            {
                FamilyName = doc.Title,
                Category = doc.OwnerFamily.FamilyCategory?.Name ?? "Unknown",
                RevitVersion = doc.Application.VersionName,
                Description = txtDescription.Text.Trim(),
                Tags = txtTags.Text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                     .Select(t => t.Trim()).ToList()
            };

            foreach (FamilyParameter fp in famMgr.Parameters)
            {
                var key = fp.Definition.Name;
                // The first non-null reading wins; a reading the parameter has no value for is
                // null, so the chain falls through to the double and element-id readings.
                var val = type.AsValueString(fp) ??
                         type.AsString(fp) ??
                         type.AsInteger(fp)?.ToString() ??
                         type.AsDouble(fp)?.ToString() ??
                         type.AsElementId(fp)?.Value.ToString();
                // Indexing by name overwrites, so two parameters with the same name leave only the
                // later value. A parameter with no reading at all is stored as null.
                meta.Parameters[key] = val;
            }

            var folder = FolderPicker.Pick("Select folder for your family package");
            // Cancelling the folder picker stops here, after any save above has already happened.
            if (folder == null) return;

            // The family title names the package folder. CreateDirectory does nothing when the
            // folder already exists.
            var dir = Path.Combine(folder, meta.FamilyName);
            Directory.CreateDirectory(dir);

            // copy the .rfa
            File.Copy(path, Path.Combine(dir, Path.GetFileName(path)), true);

            // extract a preview thumbnail
            try
            {
                // The thumbnail is requested at 256 by 256 and written into the package folder.
                // The returned path is shown to the user.
                var thumb = EmbeddedPreviewGenerator.ExtractThumbnailFromOpenProject(_uiApp, path, dir, new System.Drawing.Size(256, 256));
                TaskDialog.Show("Thumbnail", "Saved to:\n" + thumb);
            }
            catch (Exception ex)
            {
                TaskDialog.Show("Thumbnail Error", ex.Message);
            }

            // write metadata.json
            var metadataPath = Path.Combine(dir, "metadata.json");
            try
            {
                // Any metadata.json already in the folder is overwritten.
                File.WriteAllText(metadataPath, JsonConvert.SerializeObject(meta, Formatting.Indented));
            }
            catch (Exception ex)
            {
                TaskDialog.Show("Metadata Error", ex.Message);
            }

            // This message is shown even when the thumbnail or metadata step failed above.
            TaskDialog.Show("Done", $"Family package created at:\n{dir}");
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) => Close();

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // UseShellExecute lets the system's default handler open the URL. Marking the event
            // handled stops the hyperlink from navigating itself.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }
    }
}
