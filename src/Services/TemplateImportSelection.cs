/*
 * Carries the data of a standards import: the names chosen for each kind going in, and the totals,
 * per-kind outcomes and created view ids coming back.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RevKit.Services
{
    /// <summary>The names ticked in the standards window, one list per kind of standard.</summary>
    public class TemplateImportSelection
    {
        /// <summary>
        /// These lists are get-only, so they are filled in place and never replaced.
        /// </summary>
        public List<string> ViewTemplates { get; } = new List<string>();
        public List<string> Views { get; } = new List<string>();
        public List<string> Sheets { get; } = new List<string>();
        public List<string> TitleBlocks { get; } = new List<string>();
        public List<string> Families { get; } = new List<string>();
        public List<string> Materials { get; } = new List<string>();
        public List<string> FillPatterns { get; } = new List<string>();
        public List<string> TextTypes { get; } = new List<string>();
        public List<string> DimensionTypes { get; } = new List<string>();
        public List<string> LineStyles { get; } = new List<string>();
        public List<string> ObjectStyles { get; } = new List<string>();

        /// <summary>
        /// Adds up the counts of all eleven lists, and a name listed twice counts twice. For
        /// example, 3 view templates and 2 sheets give 5.
        /// </summary>
        public int TotalRequested => new[] { ViewTemplates, Views, Sheets, TitleBlocks, Families, Materials,
            FillPatterns, TextTypes, DimensionTypes, LineStyles, ObjectStyles }.Sum(l => l.Count);
    }

    /// <summary>What one import brought into the model.</summary>
    public class TemplateImportResult
    {
        public string SourceTitle { get; set; } = "";
        public int Imported { get; set; }
        public List<CategoryOutcome> Categories { get; } = new List<CategoryOutcome>();
        /// <summary>
        /// Ids of the views the import created in the model.
        /// </summary>
        public List<ElementId> CreatedViews { get; } = new List<ElementId>();
    }

    /// <summary>The outcome of one kind of standard; Error is null when nothing failed.</summary>
    public class CategoryOutcome
    {
        public string Label { get; set; } = "";
        public int Requested { get; set; }
        public int Found { get; set; }
        public int Imported { get; set; }
        public string Error { get; set; }
    }
}
