using System.Collections.Generic;

namespace RevKit
{
    /// <summary>One folder in the family folder tree, with its family count.</summary>
    public class FolderNode
    {
        /// <summary>
        /// The number of families counted for this folder, shown next to its name in the tree.
        /// </summary>
        public int Count { get; set; }
        public string Name { get; set; } = "";
        public string FullPath { get; set; } = "";
        /// <summary>
        /// Children is get-only, so a tree is built by adding to this list, never by replacing it.
        /// </summary>
        public List<FolderNode> Children { get; } = new List<FolderNode>();
    }
}
