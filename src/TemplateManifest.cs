using System.Collections.Generic;

namespace RevKit
{
    /// <summary>
    /// Contract describing the contents of a published template.
    /// Every list defaults to empty and every per-item field defaults to an empty string.
    /// </summary>
    public class TemplateManifest
    {
        /// <summary>Identity field — template title.</summary>
        public string ProjectName { get; set; } = "";

        /// <summary>Identity field — Revit version the template was authored in (e.g. "2025").</summary>
        public string RevitVersion { get; set; } = "";

        /// <summary>
        /// Defaults are set here so a manifest that leaves a list out still deserialises with empty
        /// lists rather than nulls.
        /// </summary>
        public List<ManifestItem> ViewTemplates { get; set; } = new List<ManifestItem>();
        public List<ManifestItem> Views { get; set; } = new List<ManifestItem>();
        public List<SheetItem> Sheets { get; set; } = new List<SheetItem>();
        public List<ManifestItem> TitleBlocks { get; set; } = new List<ManifestItem>();
        public List<ManifestItem> Families { get; set; } = new List<ManifestItem>();
        public GraphicStandards GraphicStandards { get; set; } = new GraphicStandards();
    }

    /// <summary>One discrete artifact in the template catalog.</summary>
    public class ManifestItem
    {
        public string Name { get; set; } = "";
        public string Kind { get; set; } = "";
        public string PreviewKey { get; set; } = "";
        public List<string> Tags { get; set; } = new List<string>();
    }

    /// <summary>
    /// A sheet is identified by its number and name, and TitleBlock names the title block it uses.
    /// </summary>
    public class SheetItem
    {
        public string Number { get; set; } = "";
        public string Name { get; set; } = "";
        public string TitleBlock { get; set; } = "";
    }

    public class GraphicStandards
    {
        public List<string> Materials { get; set; } = new List<string>();
        public List<string> LineStyles { get; set; } = new List<string>();
        public List<string> ObjectStyles { get; set; } = new List<string>();
        public List<string> FillPatterns { get; set; } = new List<string>();
        public List<string> TextTypes { get; set; } = new List<string>();
        public List<string> DimensionTypes { get; set; } = new List<string>();
    }
}
