using System.Collections.Generic;
using System.IO;
using System.Linq;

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

        /// <summary>
        /// One node per configured folder that exists, with its subfolders; Count is the .rfa files
        /// directly in each folder.
        /// </summary>
        public static List<FolderNode> Scan(IEnumerable<string> folders)
            => folders.Where(Directory.Exists).Select(Build).ToList();

        private static FolderNode Build(string path)
        {
            var node = new FolderNode
            {
                Name = Path.GetFileName(Path.TrimEndingDirectorySeparator(path)) is { Length: > 0 } n ? n : path,
                FullPath = path,
                Count = Directory.GetFiles(path, "*.rfa").Length
            };
            foreach (var dir in Directory.GetDirectories(path).OrderBy(d => d)) node.Children.Add(Build(dir));
            return node;
        }
    }
}
