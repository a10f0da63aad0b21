using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevKit.UI;

namespace RevKit.Commands
{
    /// <summary>Opens the harvest window, which hands its picks to App.HarvestEvent.</summary>
    [Transaction(TransactionMode.Manual)]
    public class HarvestFamiliesCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData cmdData, ref string message, ElementSet elements)
        {
            new HarvestFamiliesWindow().ShowDialog();
            return Result.Succeeded;
        }
    }
}
