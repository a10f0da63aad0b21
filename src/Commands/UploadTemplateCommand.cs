/*
 * Publishes the open project as a cloud template. Execute checks that a cloud session exists and
 * that the project has been saved. It then builds a manifest of the project's standards from the
 * model and lets the user name the template and trim the manifest in a dialog. Last, it uploads
 * the saved file with the trimmed manifest. BuildManifest is public and only reads the document,
 * so it runs without a transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevKit.Services;
using RevKit.UI;

namespace RevKit.Commands
{
    /// <summary>
    /// Extracts the active project's standards into a manifest and publishes the saved project file
    /// with it as a firm template.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class UploadTemplateCommand : IExternalCommand
    {
        private const string Title = "RevKit — Upload Project";

        public Result Execute(ExternalCommandData cmdData, ref string message, ElementSet elements)
        {
            var doc = cmdData.Application.ActiveUIDocument.Document;
            if (!CloudSession.IsLoggedIn || CloudSession.Client == null)
            {
                TaskDialog.Show(Title, "Sign in to the cloud first.");
                return Result.Cancelled;
            }
            // The saved file is what is uploaded, so an unsaved project has nothing to send.
            if (string.IsNullOrEmpty(doc.PathName))
            {
                TaskDialog.Show(Title, "Save the project first, then upload it.");
                return Result.Cancelled;
            }

            var manifest = BuildManifest(doc);
            var dlg = new TemplateUploadDialog(manifest, doc.Title);
            // Any dialog result other than true, including closing the window, cancels before
            // anything is sent. The dialog's FilteredManifest, not the full manifest, is what gets
            // uploaded.
            if (dlg.ShowDialog() != true) return Result.Cancelled;

            try
            {
                // The upload is waited on synchronously, so Revit stays blocked until it finishes
                // or the client's five-minute timeout ends it. Network and file-read failures come
                // back as ok false with a reason rather than as exceptions. The Revit version is
                // taken from the full manifest.
                var (ok, reason) = CloudSession.Client.PublishTemplateAsync(dlg.TemplateName, dlg.Description,
                    manifest.RevitVersion, doc.PathName, dlg.FilteredManifest).GetAwaiter().GetResult();
                TaskDialog.Show(Title, ok ? $"Uploaded “{dlg.TemplateName}”." : "Upload failed: " + reason);
                return ok ? Result.Succeeded : Result.Failed;
            }
            catch (CloudAuthException)
            {
                // A refused session clears the shared client, so the pane and the other windows
                // also treat the user as signed out.
                CloudSession.Client = null;
                TaskDialog.Show(Title, "Your cloud session has expired. Sign in again.");
                return Result.Cancelled;
            }
        }

        /// <summary>The project's standards, in the names the importer and the windows resolve.</summary>
        public static TemplateManifest BuildManifest(Document doc)
        {
            // Views are collected once and then split. Templates go into ViewTemplates with an
            // empty kind. A non-template view goes into Views only when ViewKind gives a name for
            // its type.
            var views = Of<View>(doc).ToList();
            // Each sheet records its number, its name and the title block placed on it.
            // TitleBlocks lists every loaded title block type, placed or not, as "Family : Type".
            // Families keeps only editable families, with an empty kind when a family has no
            // category.
            var m = new TemplateManifest
            {
                ProjectName = doc.Title,
                RevitVersion = doc.Application.VersionNumber,
                ViewTemplates = views.Where(v => v.IsTemplate).Select(v => Item(v.Name, "")).ToList(),
                Views = views.Where(v => !v.IsTemplate && ViewKind(v.ViewType) != null).Select(v => Item(v.Name, ViewKind(v.ViewType))).ToList(),
                Sheets = Of<ViewSheet>(doc).Select(s => new SheetItem { Number = s.SheetNumber, Name = s.Name, TitleBlock = TitleBlockOf(doc, s) }).ToList(),
                TitleBlocks = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsElementType()
                    .Cast<ElementType>().Select(t => Item(t.FamilyName + " : " + t.Name, "")).ToList(),
                Families = Of<Family>(doc).Where(f => f.IsEditable).Select(f => Item(f.Name, f.FamilyCategory?.Name ?? "")).ToList(),
            };
            var g = m.GraphicStandards;
            g.Materials = Of<Material>(doc).Select(e => e.Name).ToList();
            g.FillPatterns = Of<FillPatternElement>(doc).Select(e => e.Name).ToList();
            g.TextTypes = Of<TextNoteType>(doc).Select(e => e.Name).ToList();
            g.DimensionTypes = Of<DimensionType>(doc).Select(e => e.Name).ToList();
            // Line styles are the subcategories of the Lines category. When the document has no
            // such category, the list is empty rather than null.
            var lines = doc.Settings.Categories[BuiltInCategory.OST_Lines];
            g.LineStyles = lines == null ? new List<string>() : lines.SubCategories.Cast<Category>().Select(c => c.Name).ToList();
            // Object styles are the names of the document's model categories; annotation and other
            // category types are left out.
            g.ObjectStyles = doc.Settings.Categories.Cast<Category>().Where(c => c.CategoryType == CategoryType.Model).Select(c => c.Name).ToList();
            return m;
        }

        /// <summary>
        /// Returns the elements of class T in the document. For a type class such as TextNoteType,
        /// these are the loaded types.
        /// </summary>
        private static IEnumerable<T> Of<T>(Document doc) where T : Element
            => new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>();

        private static ManifestItem Item(string name, string kind) => new ManifestItem { Name = name, Kind = kind };

        /// <summary>
        /// Maps the four view types a manifest records to kind names. Any other type, such as a
        /// floor plan, gives null, and BuildManifest then leaves that view out.
        /// </summary>
        private static string ViewKind(ViewType vt) => vt switch
        {
            ViewType.DraftingView => "DraftingView",
            ViewType.Detail => "DetailView",
            ViewType.Legend => "Legend",
            ViewType.Schedule => "Schedule",
            _ => null
        };

        private static string TitleBlockOf(Document doc, ViewSheet sheet)
        {
            // Scoping the collector to the sheet's id keeps only elements owned by that sheet.
            // When several title blocks sit on one sheet, only the first one found is reported. A
            // sheet with none gets an empty string.
            var symbol = new FilteredElementCollector(doc, sheet.Id).OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsNotElementType().OfType<FamilyInstance>().FirstOrDefault()?.Symbol;
            return symbol == null ? "" : symbol.FamilyName + " : " + symbol.Name;
        }
    }
}
