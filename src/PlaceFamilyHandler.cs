/*
 * Runs as a Revit external event that loads the chosen .rfa into the active document when needed,
 * activates its first type, starts interactive placement of that type, and then records the path
 * as recent.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevKit
{
    public class PlaceFamilyHandler : IExternalEventHandler
    {
        public FamilyItem FamilyItem { get; set; } = null;

        public void Execute(UIApplication uiapp)
        {
            if (FamilyItem == null || string.IsNullOrEmpty(FamilyItem.Path)) return;

            UIDocument uidoc = uiapp.ActiveUIDocument;
            Document doc = uidoc.Document;

            string famName = System.IO.Path.GetFileNameWithoutExtension(FamilyItem.Path);
            // The project family is matched by the file name without extension, using an exact,
            // case-sensitive comparison.
            Family existingFamily = new FilteredElementCollector(doc)
                .OfClass(typeof(Family))
                .Cast<Family>()
                .FirstOrDefault(f => f.Name == famName);

            // Cloud items always load; local items only load when no family
            // with the same name exists yet.
            bool shouldLoad = existingFamily == null || FamilyItem.IsCloud;
            if (shouldLoad)
            {
                using (Transaction t = new Transaction(doc, "RevKit Load Family"))
                {
                    t.Start();
                    // Cloud items use LicenseLoadOptions. Local items use Revit's own
                    // conflict options.
                    IFamilyLoadOptions opts = FamilyItem.IsCloud
                        ? (IFamilyLoadOptions)new LicenseLoadOptions()
                        : UIDocument.GetRevitUIFamilyLoadOptions();

                    Autodesk.Revit.DB.Family loadedFam = null;
                    // When LoadFamily returns false, as when the options decline to overwrite, a
                    // family already in the project stays in existingFamily and is still placed;
                    // only a failed first load rolls back and stops.
                    if (doc.LoadFamily(FamilyItem.Path, opts, out loadedFam))
                        if (loadedFam != null) existingFamily = loadedFam;
                    if (existingFamily == null) { t.RollBack(); return; }
                    t.Commit();
                }
            }

            // Only the first type is used; an empty set gives null from FirstOrDefault, which ends
            // the run without placing.
            ElementId symbolId = existingFamily.GetFamilySymbolIds().FirstOrDefault();
            if (symbolId == null || symbolId == ElementId.InvalidElementId) return;

            FamilySymbol symbol = doc.GetElement(symbolId) as FamilySymbol;
            if (symbol == null) return;

            if (!symbol.IsActive)
            {
                // Activating a symbol changes the document, so Revit requires a transaction around
                // it before the type can be placed.
                using (Transaction t = new Transaction(doc, "ReviKit Activate Symbol"))
                {
                    t.Start();
                    symbol.Activate();
                    t.Commit();
                }
            }

            // This only posts the request; placement happens after Execute returns, so the recent
            // entry below is written whether or not an instance is placed.
            uidoc.PostRequestForElementTypePlacement(symbol);

            // Track as recent. Stores the .rfa path regardless of cloud/local.
            RecentManager recentMgr = new RecentManager();
            recentMgr.AddRecent(FamilyItem.Path);
        }

        public string GetName() => "PlaceFamilyHandler";
    }
}
