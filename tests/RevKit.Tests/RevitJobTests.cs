/*
 * Covers the jobs that run inside Revit. These are placing a family from a file, the availability
 * rule for the upload command, building a template manifest from a project, pulling a preview
 * image out of a family file, and scanning folders for family files. The placement tests drive the
 * handler against an active document and read back its loaded types and placement requests. The
 * other tests call static helpers directly on documents, files or folders created under the test
 * root.
 */
using Autodesk.Revit.DB;
using RevKit.Commands;
using RevKit.Services;
using Xunit;
using static RevKit.Tests.TestSupport;

namespace RevKit.Tests
{
    public class RevitJobTests
    {
        /// <summary>
        /// The project already holds Door A with the type Old, while the file offers New and Wide.
        /// Which type names end up in the project shows whether the file was loaded.
        /// </summary>
        private const string ProjectWithDoor = """
            {"elements":[{"class":"Family","name":"Door A","category":"OST_Doors"},{"class":"FamilySymbol","name":"Old","family":"Door A"}]}
            """;
        private const string DoorFile = """{"family":true,"category":"OST_Doors","types":["New","Wide"]}""";

        /// <summary>
        /// Returns the names sorted, so assertions do not depend on element order.
        /// </summary>
        private static List<string> Types(Document doc) => Names<FamilySymbol>(doc);

        [Fact]
        public void Placing_a_local_family_loads_it_activates_its_first_type_and_records_it_as_recent()
        {
            var ui = Active("Project.rvt", """{"elements":[]}""");
            var rfa = DocFile("Door A.rfa", DoorFile);

            new PlaceFamilyHandler { FamilyItem = new FamilyItem { Path = rfa } }.Execute(ui);

            var doc = ui.ActiveUIDocument.Document;
            // Both types from the file are loaded into the empty project.
            Assert.Equal(new[] { "New", "Wide" }, Types(doc));
            // Exactly one placement request is made, and it is for the first type, New, which has
            // been activated.
            var placed = (FamilySymbol)Assert.Single(ui.ActiveUIDocument.PlacementRequests);
            Assert.Equal(("Door A", "New", true), (placed.FamilyName, placed.Name, placed.IsActive));
            // The file path heads the recent list after placement.
            Assert.Equal(rfa, new RecentManager().LoadRecents().First());
        }

        [Theory]
        [InlineData(false)] // a local family already in the project is not loaded again
        [InlineData(true)]  // a cloud family is not overwritten while no licence is held
        public void A_family_already_in_the_project_keeps_its_types_and_is_placed(bool cloud)
        {
            var ui = Active("Project.rvt", ProjectWithDoor);

            new PlaceFamilyHandler { FamilyItem = new FamilyItem { Path = DocFile("Door A.rfa", DoorFile), IsCloud = cloud } }.Execute(ui);

            // Only Old remains, so the file was not loaded over the existing family, and the
            // placement uses the type already in the project.
            Assert.Equal(new[] { "Old" }, Types(ui.ActiveUIDocument.Document));
            Assert.Equal("Old", Assert.Single(ui.ActiveUIDocument.PlacementRequests).Name);
        }

        [Fact]
        public void Upload_Family_is_available_on_a_family_document_only()
        {
            var availability = new FamilyCommandAvailability();
            // A family document enables the command and a project document does not; the category
            // set passed is null.
            Assert.True(availability.IsCommandAvailable(Active("Door.rfa", DoorFile), null));
            Assert.False(availability.IsCommandAvailable(Active("Project.rvt", ProjectWithDoor), null));
        }

        [Fact]
        public void The_manifest_lists_each_kind_of_standard_in_the_names_the_importer_resolves()
        {
            // Level 1 is an ordinary floor plan and should be left out of the views. The template
            // plan should appear only among view templates. The non-editable In-place family
            // should be excluded. The title block instance placed on the sheet gives the sheet its
            // title block.
            var ui = Active("Office.rvt", """
                {"elements":[
                  {"class":"View","name":"Plan Template","viewType":"FloorPlan","template":true},
                  {"class":"View","name":"Typical Detail","viewType":"DraftingView"},
                  {"class":"View","name":"Callout","viewType":"Detail"},
                  {"class":"View","name":"Key","viewType":"Legend"},
                  {"class":"View","name":"Door Schedule","viewType":"Schedule"},
                  {"class":"View","name":"Level 1","viewType":"FloorPlan"},
                  {"class":"Family","name":"A1 Sheet","category":"OST_TitleBlocks"},
                  {"class":"FamilySymbol","name":"Standard","family":"A1 Sheet"},
                  {"class":"ViewSheet","name":"Plan","number":"A101"},
                  {"class":"FamilyInstance","family":"A1 Sheet","type":"Standard","view":"Plan"},
                  {"class":"Family","name":"Door A","category":"OST_Doors"},
                  {"class":"Family","name":"In-place","category":"OST_Walls","editable":false},
                  {"class":"Material","name":"Concrete"},{"class":"FillPatternElement","name":"Hatch"},
                  {"class":"TextNoteType","name":"2.5mm"},{"class":"DimensionType","name":"Linear"},
                  {"class":"GraphicsStyle","name":"Thin","category":"OST_Lines"}
                ]}
                """);

            var m = UploadTemplateCommand.BuildManifest(ui.ActiveUIDocument.Document);

            // The Revit version in the manifest comes from the application, not from the document.
            Assert.Equal(("Office", "2025"), (m.ProjectName, m.RevitVersion));
            Assert.Equal("Plan Template", Assert.Single(m.ViewTemplates).Name);
            // A Detail view is reported with the kind DetailView, and the list keeps the order in
            // which the views were defined.
            Assert.Equal(new[] { "Typical Detail:DraftingView", "Callout:DetailView", "Key:Legend", "Door Schedule:Schedule" },
                m.Views.Select(v => v.Name + ":" + v.Kind));
            var sheet = Assert.Single(m.Sheets);
            // A title block is named as family and type joined by " : ".
            Assert.Equal(("A101", "Plan", "A1 Sheet : Standard"), (sheet.Number, sheet.Name, sheet.TitleBlock));
            Assert.Equal("A1 Sheet : Standard", Assert.Single(m.TitleBlocks).Name);
            // The title block family is listed with the category Title Blocks; the non-editable
            // family is absent.
            Assert.Equal(new[] { "A1 Sheet:Title Blocks", "Door A:Doors" }, m.Families.Select(f => f.Name + ":" + f.Kind));
            var g = m.GraphicStandards;
            Assert.Equal(new[] { "Concrete", "Hatch", "2.5mm", "Linear", "Thin" },
                new[] { g.Materials, g.FillPatterns, g.TextTypes, g.DimensionTypes, g.LineStyles }.Select(l => Assert.Single(l)));
            // Object styles include Doors, but leave out Text Notes even though a text note type
            // exists.
            Assert.Contains("Doors", g.ObjectStyles);
            Assert.DoesNotContain("Text Notes", g.ObjectStyles);
        }

        [Fact]
        public void The_preview_is_the_png_inside_the_file_or_null_when_there_is_none()
        {
            // This array is what the extractor must return. It is written between filler bytes, so
            // the extractor has to find both its start and its end inside the file.
            byte[] png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3, 0x49, 0x45, 0x4E, 0x44, 0xAE, 0x42, 0x60, 0x82 };
            var path = DocFile("Chair.rfa", "");
            File.WriteAllBytes(path, new byte[] { 9, 9, 9 }.Concat(png).Concat(new byte[] { 7, 7 }).ToArray());
            Assert.Equal(png, RfaPreviewExtractor.ExtractPreviewPng(path));

            // Only the first 12 bytes of the array are written, and for this file the extractor
            // returns null instead of a partial result.
            File.WriteAllBytes(path, png.Take(12).ToArray());
            Assert.Null(RfaPreviewExtractor.ExtractPreviewPng(path));
        }

        [Fact]
        public void The_folder_scan_counts_rfa_files_per_folder_and_skips_missing_folders()
        {
            // The root holds one .rfa and one .txt file. Doors holds two .rfa files and one .rvt
            // file, and Empty holds nothing.
            var root = Path.Combine(Root, "library");
            Directory.CreateDirectory(Path.Combine(root, "Doors"));
            Directory.CreateDirectory(Path.Combine(root, "Empty"));
            foreach (var f in new[] { "a.rfa", "notes.txt", "Doors/d1.rfa", "Doors/d2.rfa", "Doors/d.rvt" })
                File.WriteAllText(Path.Combine(root, f), "");

            // The missing folder is skipped rather than failing, so only the library folder yields
            // a node.
            var node = Assert.Single(FolderNode.Scan(new[] { root, Path.Combine(Root, "missing") }));

            // A folder's count covers only the .rfa files directly inside it, so the root counts
            // 1, not 3.
            Assert.Equal(("library", 1), (node.Name, node.Count));
            // Doors counts 2 because its .rvt file is ignored, and Empty is still listed with a
            // count of 0.
            Assert.Equal(new[] { "Doors:2", "Empty:0" }, node.Children.Select(c => c.Name + ":" + c.Count));
        }
    }
}
