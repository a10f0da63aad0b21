using System.Collections.Generic;

namespace RevKit.Models
{
    /// <summary>What is sent and packaged with a family: its identity, description, tags and parameter values.</summary>
    public class FamilyMetadata
    {
        public string FamilyName { get; set; } = "";
        public string Category { get; set; } = "";
        public string RevitVersion { get; set; } = "";
        public string Description { get; set; } = "";
        public List<string> Tags { get; set; } = new List<string>();
        public Dictionary<string, string> Parameters { get; set; } = new Dictionary<string, string>();
    }
}
