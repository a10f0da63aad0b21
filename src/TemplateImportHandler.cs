/*
 * Runs when Revit executes the external event. It opens the reference project in the background
 * once and keeps it for later calls while SourcePath stays the same. It then hands both documents,
 * the selection and the name to TemplateImporter and lists each kind's counts in a dialog. The
 * caller sets SourcePath, TemplateName and Selection before raising the event, and Execute does
 * nothing when any is missing or nothing is requested.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevKit.Services;

namespace RevKit
{
    /// <summary>
    /// Imports the standards ticked in the standards window from the downloaded reference project
    /// into the active project, and reports what each kind brought in.
    /// </summary>
    public class TemplateImportHandler : IExternalEventHandler
    {
        public string SourcePath { get; set; } = "";
        public string TemplateName { get; set; } = "";
        public TemplateImportSelection Selection { get; set; }

        // The reference project stays open for the next import of the same file.
        private static Document _cached;
        private static string _cachedPath;

        public void Execute(UIApplication uiapp)
        {
            if (string.IsNullOrEmpty(SourcePath) || Selection == null || Selection.TotalRequested == 0) return;

            TemplateImportResult result;
            try
            {
                // A different path closes the kept document before opening the new one, so at most
                // one reference project stays open.
                if (_cached == null || _cachedPath != SourcePath)
                {
                    CloseCached();
                    _cached = FamilyHarvestHandler.OpenBackground(uiapp.Application, SourcePath);
                    _cachedPath = SourcePath;
                }
                result = TemplateImporter.Import(_cached, uiapp.ActiveUIDocument.Document, Selection, TemplateName);
            }
            catch (Exception ex)
            {
                PaneProvider.Log("TemplateImportHandler failed: " + ex);
                TaskDialog.Show("RevKit — Import standards", "Import failed: " + ex.Message);
                return;
            }

            new TaskDialog("RevKit — Import standards")
            {
                // For example, 1 gives "1 item", while 0 or 3 give "items".
                MainInstruction = $"Imported {result.Imported} item{(result.Imported == 1 ? "" : "s")} from “{result.SourceTitle}”.",
                MainContent = string.Join("\n", result.Categories.Select(c =>
                    $"{c.Label}: {c.Imported} imported, {c.Found} of {c.Requested} found" + (c.Error == null ? "" : " — " + c.Error)))
            }.Show();
        }

        public static void CloseCached()
        {
            // Close errors are swallowed so the fields are still reset and the next Execute
            // reopens the file.
            try { _cached?.Close(false); } catch { }
            _cached = null;
            _cachedPath = null;
        }

        public string GetName() => "TemplateImportHandler";
    }
}
