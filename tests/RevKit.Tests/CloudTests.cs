/*
 * Exercises the cloud client against the in-process service set up by the test support. The tests
 * cover five cases: harvesting families from a project file into library collections, refusing to
 * harvest while signed out, publishing and downloading a project template, uploading a family
 * through the static uploader, and rejecting a token the service does not know. Most tests sign in
 * through the shared static session first and then use its client to check what the service holds
 * afterwards. They therefore depend on the session state that sign-in leaves behind and on tests
 * running one at a time.
 */
using Autodesk.Revit.UI;
using RevKit.Models;
using RevKit.Services;
using Xunit;
using static RevKit.Tests.TestSupport;

namespace RevKit.Tests
{
    public class CloudTests
    {
        /// <summary>
        /// The harvest test expects these built-in category ids to reach the library as the display
        /// names Doors and Furniture.
        /// </summary>
        private const string Project = """
            {"elements":[
              {"class":"Family","name":"Door A","category":"OST_Doors"},{"class":"FamilySymbol","name":"900","family":"Door A"},
              {"class":"Family","name":"Chair B","category":"OST_Furniture"},{"class":"FamilySymbol","name":"Oak","family":"Chair B"}
            ]}
            """;

        /// <summary>
        /// Fails the test if sign-in returns false, then hands back the session's client so that
        /// later checks use the signed-in connection.
        /// </summary>
        private static async Task<CloudBackendClient> SignInAsync()
        {
            Assert.True(await CloudSession.SignInAsync("ann@example.com", "secret"));
            return CloudSession.Client;
        }

        [Fact]
        public async Task Harvest_uploads_the_picked_families_into_their_collections()
        {
            var client = await SignInAsync();
            // The families come from SourcePath, not from the active document. "door a" still
            // finds Door A, yet the library keeps the pick's own spelling. "Ghost" names no
            // family, and it should be reported without stopping the other two uploads.
            var handler = new FamilyHarvestHandler
            {
                SourcePath = DocFile("Office.rvt", Project),
                Picks = new List<FamilyPick>
                {
                    new FamilyPick { Name = "door a", Collection = "Doors-H" },
                    new FamilyPick { Name = "Chair B", Collection = "Furniture-H" },
                    new FamilyPick { Name = "Ghost", Collection = "Doors-H" },
                }
            };

            // The active document is empty, so anything that reaches the library must have come
            // from the source file.
            handler.Execute(Active("Other.rvt", """{"elements":[]}"""));

            var library = await client.ListFamiliesAsync();
            // Comparing tuples checks name, category and collection in a single condition for each
            // listed family.
            Assert.Contains(library, f => (f.Name, f.Category, f.Collection) == ("door a", "Doors", "Doors-H"));
            Assert.Contains(library, f => (f.Name, f.Category, f.Collection) == ("Chair B", "Furniture", "Furniture-H"));
            // The collection named in a pick shows up in the collection list once the harvest has
            // run.
            Assert.Contains("Furniture-H", await client.GetCollectionsAsync());
            var dlg = LastDialog();
            // The main instruction counts only the two successful uploads. The failed pick is
            // counted separately in the content, along with its reason.
            Assert.Equal("Transferred 2 families to the Family Library.", dlg.MainInstruction);
            Assert.Equal("1 could not be transferred.\n\nGhost: not found in the project", dlg.MainContent);
        }

        [Fact]
        public async Task Harvest_signed_out_asks_to_sign_in_and_uploads_nothing()
        {
            // The client is taken while still signed in and is used again after SignOut, so the
            // before and after counts measure only what the handler did.
            var client = await SignInAsync();
            int before = (await client.ListFamiliesAsync()).Count;
            CloudSession.SignOut();

            // Picks is filled with a collection initializer, which adds to the list the handler
            // already holds, and this pick names no collection.
            new FamilyHarvestHandler { SourcePath = DocFile("Office.rvt", Project), Picks = { new FamilyPick { Name = "Door A" } } }
                .Execute(Active("Other.rvt", """{"elements":[]}"""));

            Assert.Equal(("RevKit — Harvest Families", "Sign in to the cloud first."), (LastDialog().Title, LastDialog().MainInstruction));
            Assert.Equal(before, (await client.ListFamiliesAsync()).Count);
        }

        [Fact]
        public async Task A_published_project_is_listed_and_serves_its_manifest_and_file()
        {
            var client = await SignInAsync();
            var rvt = DocFile("Office.rvt", Project);
            var manifest = new TemplateManifest { ProjectName = "Office", Families = { new ManifestItem { Name = "Door A", Kind = "Doors" } } };

            // The result pairs a success flag with an error text, which is empty when publishing
            // succeeds.
            Assert.Equal((true, ""), await client.PublishTemplateAsync("Office Standard", "Our standards", "2025", rvt, manifest));

            // Single also fails if the service lists more than one template with this name.
            var info = (await client.ListTemplatesAsync()).Single(t => t.Name == "Office Standard");
            // The manifest comes back as JSON text and is read back into the same model that was
            // published.
            var read = Newtonsoft.Json.JsonConvert.DeserializeObject<TemplateManifest>(await client.GetTemplateManifestAsync(info.Id));
            Assert.Equal("Door A", Assert.Single(read.Families).Name);
            // The Guid folder does not exist yet, so a successful download must create it.
            var copy = Path.Combine(Root, "downloads", Guid.NewGuid().ToString("N"), "Office.rvt");
            Assert.Equal((true, ""), await client.DownloadTemplateToFileAsync(info.Id, copy));
            Assert.Equal(File.ReadAllBytes(rvt), File.ReadAllBytes(copy));
            // An unknown template id is reported through the false flag rather than by an
            // exception.
            Assert.False((await client.DownloadTemplateToFileAsync("nope", copy)).ok);
        }

        [Fact]
        public async Task ApiUploader_puts_a_family_into_the_library()
        {
            var client = await SignInAsync();
            using var http = new HttpClient();
            // A second login made directly over HTTP yields a separate token, which configures the
            // static uploader independently of the session.
            var login = await http.PostAsync(CloudSession.BaseUrl + "api/auth/login",
                new StringContent("""{"email":"ci@example.com","password":"x"}""", System.Text.Encoding.UTF8, "application/json"));
            ApiUploader.Configure(CloudSession.BaseUrl, (string)Newtonsoft.Json.Linq.JObject.Parse(await login.Content.ReadAsStringAsync())["token"]);

            await ApiUploader.UploadAsync(new FamilyMetadata { FamilyName = "Lamp C", Category = "Lighting Fixtures", Tags = { "lamp" } },
                DocFile("Lamp C.rfa", """{"family":true,"category":"OST_Furniture","types":["T"]}"""), null);

            var lamp = (await client.ListFamiliesAsync()).Single(f => f.Name == "Lamp C");
            var path = Path.Combine(Root, "downloads", "Lamp C.rfa");
            Assert.True((await client.DownloadFamilyToFileAsync(lamp.Id, path)).ok);
            // The downloaded file still holds the types list written into the uploaded family
            // file.
            Assert.Contains("\"types\":[\"T\"]", File.ReadAllText(path));
        }

        [Fact]
        public async Task A_token_the_service_does_not_know_is_an_expired_session()
        {
            // The client is built with a token that no login produced, bypassing the session.
            var client = new CloudBackendClient(CloudSession.BaseUrl, "made-up");
            // Both calls throw CloudAuthException. By contrast, the signed-in client answers an
            // unknown id with a false flag.
            await Assert.ThrowsAsync<CloudAuthException>(() => client.ListTemplatesAsync());
            await Assert.ThrowsAsync<CloudAuthException>(() => client.DownloadTemplateToFileAsync("x", Path.Combine(Root, "x.rvt")));
        }
    }
}
