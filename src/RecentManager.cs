/*
 * Maintains a most-recent-first list of family paths in recents.json under the roaming
 * ApplicationData ReviKit folder, capped at twenty entries.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RevKit
{
    public class RecentManager
    {
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ReviKit",
            "recents.json"
        );

        private const int MaxItems = 20;

        public List<string> LoadRecents()
        {
            if (!File.Exists(FilePath))
                return new List<string>();

            string json = File.ReadAllText(FilePath);
            return JsonConvert.DeserializeObject<List<string>>(json) ?? new List<string>();
        }

        public void AddRecent(string path)
        {
            // Each add reads the file, edits the list and rewrites it, so no list is kept between
            // calls.
            List<string> list = LoadRecents();
            // Remove drops the first exact match only, so re-adding a path moves it to the front
            // rather than duplicating it.
            list.Remove(path);       // Remove if already exists
            list.Insert(0, path);    // Add to front

            // For example, a full list of 20 plus a new path has 21 items, and RemoveRange(20, 1)
            // drops the oldest.
            if (list.Count > MaxItems)
                list.RemoveRange(MaxItems, list.Count - MaxItems);

            Save(list);
        }

        private void Save(List<string> list)
        {
            string dir = Path.GetDirectoryName(FilePath);
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            string json = JsonConvert.SerializeObject(list, Formatting.Indented);
            File.WriteAllText(FilePath, json);
        }
    }
}
