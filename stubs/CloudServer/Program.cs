// Stand-in for the add-in's cloud service: templates (published projects), the Family Library and its
// collections, uploads, sign-in, the licence server and the update feed, kept in memory.
// Sign-in is a plain stand-in (any non-empty e-mail and password get a fresh token) and the licence
// server always refuses. Start: dotnet run --project stubs/CloudServer -- --urls http://127.0.0.1:5080
CloudServer.Host.Create(args).Run();

namespace CloudServer
{
    using System.Collections.Concurrent;
    using System.Text.Json;
    using System.Text.Json.Nodes;

    public static class Host
    {
        private record Template(string Id, string Name, string Description, string RevitVersion, string Manifest, byte[] File);
        private record LibraryFamily(string Id, string Name, string Category, string RevitVersion, string Collection,
            string Description, List<string> Tags, byte[] File, byte[] Preview);

        /// <summary>Options: --urls, --feed-version (the latest add-in version the update feed answers), --download-url.</summary>
        public static WebApplication Create(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var app = builder.Build();
            var feedVersion = app.Configuration["feed-version"] ?? "1.0.0";
            var downloadUrl = app.Configuration["download-url"] ?? "https://cloud.example/downloads";

            var tokens = new ConcurrentDictionary<string, string>();
            var templates = new ConcurrentDictionary<string, Template>();
            var families = new ConcurrentDictionary<string, LibraryFamily>();

            // Everything but sign-in, the licence server and the update feed needs a token this service issued,
            // as "Bearer <token>" or "ApiKey <token>".
            app.Use(async (ctx, next) =>
            {
                var path = ctx.Request.Path.Value ?? "";
                bool open = path.StartsWith("/api/auth/") || path.StartsWith("/api/license/") || path.StartsWith("/api/updates/");
                var auth = ctx.Request.Headers.Authorization.ToString().Split(' ', 2);
                if (!open && (auth.Length != 2 || !(auth[0] == "Bearer" || auth[0] == "ApiKey") || !tokens.ContainsKey(auth[1])))
                {
                    ctx.Response.StatusCode = 401;
                    return;
                }
                await next();
            });

            app.MapPost("/api/auth/login", async (HttpRequest req) =>
            {
                var body = await JsonNode.ParseAsync(req.Body);
                string email = (string)body?["email"], password = (string)body?["password"];
                if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password)) return Results.BadRequest("E-mail and password are required.");
                var token = Guid.NewGuid().ToString("N");
                tokens[token] = email;
                return Results.Ok(new { token });
            });

            // --- templates ----------------------------------------------------------------------
            app.MapGet("/api/templates", () => templates.Values.OrderBy(t => t.Name)
                .Select(t => new { id = t.Id, name = t.Name, description = t.Description, revitVersion = t.RevitVersion }));

            app.MapPost("/api/templates", async (HttpRequest req) =>
            {
                var form = await req.ReadFormAsync();
                var file = form.Files["file"];
                if (string.IsNullOrWhiteSpace(form["name"]) || file == null) return Results.BadRequest("A name and a project file are required.");
                var t = new Template(Guid.NewGuid().ToString("N"), form["name"], form["description"], form["revitVersion"],
                    form["manifest"].ToString() is { Length: > 0 } m ? m : "{}", await ReadAll(file));
                templates[t.Id] = t;
                return Results.Ok(new { id = t.Id });
            });

            app.MapGet("/api/templates/{id}/manifest", (string id) => templates.TryGetValue(id, out var t)
                ? Results.Content(t.Manifest, "application/json") : Results.NotFound());
            app.MapGet("/api/templates/{id}/file", (string id) => templates.TryGetValue(id, out var t)
                ? Results.File(t.File, "application/octet-stream", t.Name + ".rvt") : Results.NotFound());

            // --- the Family Library ---------------------------------------------------------------
            app.MapGet("/api/families", () => families.Values.OrderBy(f => f.Name).Select(f => new
            {
                id = f.Id, name = f.Name, category = f.Category, collection = f.Collection, revitVersion = f.RevitVersion,
                description = f.Description, tags = f.Tags, hasPreview = f.Preview != null
            }));

            // Multipart: metadata (JSON), rfaFile, optional thumbnail and collection.
            app.MapPost("/api/families/upload", async (HttpRequest req) =>
            {
                var form = await req.ReadFormAsync();
                var file = form.Files["rfaFile"];
                JsonNode meta;
                try { meta = JsonNode.Parse(form["metadata"].ToString()); } catch (JsonException) { meta = null; }
                var name = (string)meta?["FamilyName"];
                if (string.IsNullOrWhiteSpace(name) || file == null) return Results.BadRequest("Metadata with a family name and an rfaFile are required.");
                var thumb = form.Files["thumbnail"];
                var f = new LibraryFamily(Guid.NewGuid().ToString("N"), name, (string)meta["Category"] ?? "", (string)meta["RevitVersion"] ?? "",
                    form["collection"].ToString().Trim(), (string)meta["Description"] ?? "",
                    meta["Tags"]?.AsArray().Select(t => (string)t).ToList() ?? new List<string>(),
                    await ReadAll(file), thumb == null ? null : await ReadAll(thumb));
                families[f.Id] = f;
                return Results.Ok(new { id = f.Id });
            });

            app.MapGet("/api/families/{id}/file", (string id) => families.TryGetValue(id, out var f)
                ? Results.File(f.File, "application/octet-stream", f.Name + ".rfa") : Results.NotFound());
            app.MapGet("/api/families/{id}/preview", (string id) => families.TryGetValue(id, out var f) && f.Preview != null
                ? Results.File(f.Preview, "image/png") : Results.NotFound());
            app.MapGet("/api/collections", () => families.Values.Select(f => f.Collection).Where(c => c.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(c => c));

            // --- the licence server: a stand-in that always refuses ---------------------------------
            app.MapPost("/api/license/activate", () => Results.Ok(new { valid = false, message = "This key is not valid." }));
            app.MapPost("/api/license/validate", () => Results.Ok(new { valid = false, message = "This key is not valid." }));
            app.MapPost("/api/license/release", () => Results.Ok(new { released = true }));

            // --- the update feed -------------------------------------------------------------------
            app.MapGet("/api/updates/latest", () => Results.Ok(new { version = feedVersion, url = downloadUrl }));

            return app;
        }

        private static async Task<byte[]> ReadAll(IFormFile file)
        {
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            return ms.ToArray();
        }
    }
}
