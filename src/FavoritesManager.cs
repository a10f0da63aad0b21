/*
 * Keeps the user's favorite entries as a JSON string array in favorites.json under the roaming
 * ApplicationData ReviKit folder; each load reads the file afresh and each save rewrites it whole.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RevKit
{
    public class FavoritesManager
    {
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ReviKit",
            "favorites.json"
        );

        public List<string> LoadFavorites()
        {
            if (!File.Exists(FilePath))
                return new List<string>();

            string json = File.ReadAllText(FilePath);
            // A file holding the JSON literal null deserializes to null, so the fallback gives an
            // empty list; read or parse errors reach the caller.
            return JsonConvert.DeserializeObject<List<string>>(json) ?? new List<string>();
        }

        public void SaveFavorites(List<string> favorites)
        {
            string dir = Path.GetDirectoryName(FilePath);
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            string json = JsonConvert.SerializeObject(favorites, Formatting.Indented);
            File.WriteAllText(FilePath, json);
        }
    }
}
