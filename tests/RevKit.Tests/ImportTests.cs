/*
 * Checks the template importer, which copies chosen standards by name from one opened document
 * into another. It is tested both directly and through the handler, which opens the source file
 * itself and reports per-category counts in a dialog. Each test picks a subset of the source and
 * checks three things: what arrives in the destination, what is counted as found, and what is
 * counted as imported.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using RevKit.Services;
using Xunit;
using static RevKit.Tests.TestSupport;

namespace RevKit.Tests
{
    public class ImportTests
    {
        private const string Source = """
            {"elements":[
              {"class":"Material","name":"Concrete"},{"class":"Material","name":"Oak"},{"class":"Material","name":"Steel"},
              {"class":"GraphicsStyle","name":"Thin","category":"OST_Lines"},
              {"class":"View","name":"Wall Detail","viewType":"DraftingView","scale":10},
              {"class":"Element","name":"Note","category":"OST_TextNotes","view":"Wall Detail"},
              {"class":"ViewSheet","name":"Plan","number":"A101"}
            ]}
            """;

        [Fact]
        public void Import_copies_two_materials_and_a_drafting_view()
        {
            // Both documents are opened by the same Application instance.
            var app = new Application();
            var source = app.OpenDocumentFile(DocFile("Source.rvt", Source));
            var dest = app.OpenDocumentFile(DocFile("Project.rvt", """{"elements":[]}"""));
            var sel = new TemplateImportSelection();
            sel.Materials.AddRange(new[] { "Concrete", "Oak" });
            sel.Views.Add("Wall Detail");

            var result = TemplateImporter.Import(source, dest, sel, "Firm");

            // Three means two materials plus one view; the note that comes with the view is not
            // counted on its own.
            Assert.Equal(3, result.Imported);
            Assert.Equal(new[] { "Concrete", "Oak" }, Names<Material>(dest));
            // CreatedViews holds the ids of the new views in the destination document.
            var view = (View)dest.GetElement(Assert.Single(result.CreatedViews));
            Assert.Equal(("Wall Detail", ViewType.DraftingView, 10), (view.Name, view.ViewType, view.Scale));
            // A collector scoped to the view's id lists only elements in that view, and Single
            // confirms the note is all that came with it.
            Assert.Equal("Note", Assert.Single(new FilteredElementCollector(dest, view.Id)).Name);
        }

        [Fact]
        public void Handler_imports_what_the_source_has_and_reports_what_it_lacks()
        {
            // The destination already holds Concrete, so the material list afterwards shows what
            // the import added.
            var ui = Active("Project.rvt", """{"elements":[{"class":"Material","name":"Concrete"}]}""");
            var sel = new TemplateImportSelection();
            // Oak exists in the source and Granite does not, which gives the "1 of 2 found" line
            // below.
            sel.Materials.AddRange(new[] { "Oak", "Granite" });
            sel.LineStyles.Add("Thin");
            sel.Views.Add("Wall Detail");
            sel.Sheets.Add("A101");

            new TemplateImportHandler { SourcePath = DocFile("Standards.rvt", Source), TemplateName = "Firm", Selection = sel }.Execute(ui);
            TemplateImportHandler.CloseCached();

            var doc = ui.ActiveUIDocument.Document;
            // Concrete was already present and Oak was added; Granite never appears.
            Assert.Equal(new[] { "Concrete", "Oak" }, Names<Material>(doc));
            // The imported line style shows up as a subcategory of Lines.
            Assert.NotNull(doc.Settings.Categories[BuiltInCategory.OST_Lines].SubCategories["Thin"]);
            Assert.Contains("Wall Detail", Names<View>(doc));
            Assert.Equal("A101", Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()).SheetNumber);
            var dlg = LastDialog();
            // Four comes from Oak, Thin, Wall Detail and A101 added together across the
            // categories.
            Assert.Equal("Imported 4 items from “Firm”.", dlg.MainInstruction);
            Assert.Equal(new[]
            {
                "Materials: 1 imported, 1 of 2 found",
                "Line styles: 1 imported, 1 of 1 found",
                "Details & legends: 1 imported, 1 of 1 found",
                "Sheets: 1 imported, 1 of 1 found",
            }, dlg.MainContent.Split('\n'));
        }

        [Fact]
        public void A_type_the_project_already_has_is_found_but_kept_and_an_empty_view_is_reported()
        {
            var app = new Application();
            var source = app.OpenDocumentFile(DocFile("Source.rvt", """
                {"elements":[{"class":"TextNoteType","name":"2.5mm"},{"class":"View","name":"Empty","viewType":"Legend"}]}
                """));
            var dest = app.OpenDocumentFile(DocFile("Project.rvt", """{"elements":[{"class":"TextNoteType","name":"2.5mm"}]}"""));
            var sel = new TemplateImportSelection();
            sel.TextTypes.Add("2.5mm");
            sel.Views.Add("Empty");

            // The result's source title comes from the file name, so Source.rvt gives Source.
            var result = TemplateImporter.Import(source, dest, sel, "");

            Assert.Equal("Source", result.SourceTitle);
            // The text type is found in the source but not imported, because the destination
            // already has one with that name.
            Assert.Equal(0, result.Imported);
            Assert.Single(Names<TextNoteType>(dest));
            // In this result the views entry sits at index 1.
            var views = result.Categories[1];
            Assert.Equal((1, 0), (views.Found, views.Imported));
            // The empty legend counts as found but is not created, and the reason is given in the
            // category's error text.
            Assert.StartsWith("legends need at least one existing legend", views.Error);
        }
    }
}
