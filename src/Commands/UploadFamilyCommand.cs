using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevKit.UI;

namespace RevKit.Commands
{
    /// <summary>Opens the Upload Family dialog for the active family document.</summary>
    [Transaction(TransactionMode.Manual)]
    public class UploadFamilyCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData cmdData, ref string message, ElementSet elements)
        {
            new UploadFamilyDialog(cmdData.Application).ShowDialog();
            return Result.Succeeded;
        }
    }

    /// <summary>Upload Family is available only while a family document is active.</summary>
    public class FamilyCommandAvailability : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
            => applicationData.ActiveUIDocument?.Document.IsFamilyDocument == true;
    }
}
