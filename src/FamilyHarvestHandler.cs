using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.InteropServices;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.ApplicationServices;
using Microsoft.Win32;
using RevKit.Services;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;

namespace RevKit
{
    /// <summary>One family chosen for harvest, with its target collection.</summary>
    public class FamilyPick
    {
        public string Name { get; set; } = "";
        public string Collection { get; set; } = "";
    }

    /// <summary>
    /// Transfers the project's loadable families into the cloud Family Library.
    ///
    /// For each chosen family: open a background Document on the source, EditFamily it,
    /// SaveAs a .rfa into a temp folder, then hand the file to
    /// <see cref="CloudBackendClient.UploadFamilyAsync"/>.
    ///
    /// Families are uploaded one at a time.
    /// </summary>
    public class FamilyHarvestHandler : Autodesk.Revit.UI.IExternalEventHandler
    {
        /// <summary>Source project path (the document the Harvest button was on).</summary>
        public string SourcePath { get; set; } = "";

        /// <summary>Project name, used as the cloud project field.</summary>
        public string ProjectName { get; set; } = "";

        public List<FamilyPick> Picks { get; set; } = new List<FamilyPick>();

        public void Execute(Autodesk.Revit.UI.UIApplication uiapp)
        {
            // Nothing is done without a source path and at least one pick, and no dialog is shown
            // in that case.
            if (string.IsNullOrEmpty(SourcePath) || Picks == null || Picks.Count == 0) return;

            // The sign-in check comes before any document is opened, so a signed-out user never
            // pays for the background open.
            if (!CloudSession.IsLoggedIn || CloudSession.Client == null)
            {
                Autodesk.Revit.UI.TaskDialog.Show("RevKit — Harvest Families",
                    "Sign in to the cloud first.");
                return;
            }

            // Collect the result of each family as we go; the dialog reports at the end.
            var app = uiapp.Application;
            var revitVersion = app.VersionNumber;
            // Every run shares one temp folder. Each .rfa is deleted after its upload, so the
            // folder only holds the file currently in flight.
            var tempDir = Path.Combine(Path.GetTempPath(), "RevKit-harvest");
            Directory.CreateDirectory(tempDir);

            // This is declared outside the try so the outer finally can close the source even when
            // the open or the collector throws.
            Document source = null;
            int uploaded = 0, failed = 0;
            var problems = new List<string>();

            try
            {
                // Open the source project silently; audit is off because the source
                // is only read and never saved.
                source = OpenBackground(app, SourcePath);

                var families = new FilteredElementCollector(source)
                    .OfClass(typeof(Family))
                    .Cast<Family>()
                    .ToList();

                // Each pick is handled on its own. A missing, read-only or failing family adds to
                // the failed count and a problem line, and the loop moves on.
                foreach (var pick in Picks)
                {
                    // Names are matched case-insensitively, so a pick of "door" finds a family
                    // named "Door". If two families differ only by case, the first one collected
                    // wins.
                    var family = families.FirstOrDefault(f =>
                        string.Equals(f.Name, pick.Name, StringComparison.OrdinalIgnoreCase));
                    if (family == null)
                    {
                        failed++;
                        problems.Add(pick.Name + ": not found in the project");
                        continue;
                    }
                    // In-place and system families cannot be opened with EditFamily, so they are
                    // counted as failures here and never reach the edit call.
                    if (!family.IsEditable)
                    {
                        failed++;
                        problems.Add(pick.Name + ": not an editable loadable family");
                        continue;
                    }

                    Document famDoc = null;
                    string rfaPath = null;
                    try
                    {
                        famDoc = source.EditFamily(family);

                        // The family document's own OwnerFamily is asked for the category
                        // first, the project family second.
                        var category = famDoc.OwnerFamily?.FamilyCategory?.Name
                            ?? family.FamilyCategory?.Name ?? "";

                        // Invalid file-name characters become underscores, and a name already used
                        // in this run overwrites the earlier file. For example, "A/B" is written
                        // as "A_B.rfa".
                        rfaPath = Path.Combine(tempDir, Sanitize(pick.Name) + ".rfa");
                        famDoc.SaveAs(rfaPath, new SaveAsOptions { OverwriteExistingFile = true });

                        // A thumbnail failure never fails the upload.
                        byte[] preview = null;
                        try { preview = Services.RfaPreviewExtractor.ExtractPreviewPng(rfaPath); }
                        catch { }

                        // The async upload is waited on synchronously because Revit API calls must
                        // stay on this handler's thread. Because of this, families upload strictly
                        // one after another.
                        var (ok, message) = CloudSession.Client.UploadFamilyAsync(
                            pick.Name,
                            category,
                            revitVersion,
                            pick.Collection ?? "",
                            Array.Empty<string>(),
                            "",
                            rfaPath,
                            previewPng: preview).GetAwaiter().GetResult();

                        if (ok) uploaded++;
                        else
                        {
                            failed++;
                            problems.Add(pick.Name + ": " + message);
                        }
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        problems.Add(pick.Name + ": " + ex.Message);
                        PaneProvider.Log("Harvest '" + pick.Name + "' failed: " + ex.Message);
                    }
                    finally
                    {
                        // The family document is closed without saving, and the temp file is
                        // deleted, whether the upload worked or not. Errors during this cleanup
                        // are swallowed so the loop can continue.
                        try { famDoc?.Close(false); } catch { }
                        try { if (rfaPath != null && File.Exists(rfaPath)) File.Delete(rfaPath); } catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                problems.Add("Harvest failed: " + ex.Message);
                PaneProvider.Log("FamilyHarvestHandler failed: " + ex.Message + "\n" + ex.StackTrace);
            }
            finally
            {
                // The source is closed without saving, so detaching or editing it never changes
                // the file on disk.
                try { source?.Close(false); } catch { }
            }

            // The dialog is shown on every run that gets past sign-in, including one where the
            // open failed. It lists at most 20 problem lines.
            var dlg = new Autodesk.Revit.UI.TaskDialog("RevKit — Harvest Families")
            {
                MainInstruction = uploaded > 0
                    ? $"Transferred {uploaded} famil{(uploaded == 1 ? "y" : "ies")} to the Family Library."
                    : "No families were transferred.",
                MainContent = (failed > 0 ? $"{failed} could not be transferred.\n\n" : "")
                    + string.Join("\n", problems.Take(20))
            };
            dlg.Show();
        }

        /// <summary>
        /// A null name falls back to "family". Splitting on the invalid characters and joining with
        /// "_" replaces each of them.
        /// </summary>
        internal static string Sanitize(string name)
            => string.Join("_", (name ?? "family").Split(Path.GetInvalidFileNameChars()));

        /// <summary>Open a document by path without UI, auditing off, detaching workshared.</summary>
        internal static Document OpenBackground(Autodesk.Revit.ApplicationServices.Application app, string path)
        {
            var modelPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(path);
            var opts = new OpenOptions { Audit = false };
            try
            {
                // If BasicFileInfo fails, the file is opened with the default options, which
                // leaves the workshared central link attached.
                var info = BasicFileInfo.Extract(path);
                if (info != null && info.IsWorkshared)
                    opts.DetachFromCentralOption = DetachFromCentralOption.DetachAndDiscardWorksets;
            }
            catch { }
            return app.OpenDocumentFile(modelPath, opts);
        }

        public string GetName() => "FamilyHarvestHandler";
    }
}
