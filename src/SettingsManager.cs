/*
 * Stores RevKit's per-user settings in the roaming ApplicationData RevKit folder: the family
 * folder list as JSON in a file named per Revit version, and a first-run tutorial flag as a marker
 * file. SettingsWindow edits a copy of the folder list in a bound collection, and after an OK
 * result the caller reads Folders for the new list and can pass it to SaveFolders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using Newtonsoft.Json;
using RevKit.Services;

namespace RevKit
{
    // Persist the user's configured family folders under
    //   %APPDATA%\RevKit\settings.{year}.json
    // (one list per Revit year, so a 2024 install can't stomp 2025's).
    public static class SettingsManager
    {
        private static string FilePath
        {
            get
            {
                // The path is rebuilt on every access, so App.RevitVersionNumber must be set
                // before loading or saving; while it is empty the list goes to settings.all.json.
                var year = string.IsNullOrEmpty(App.RevitVersionNumber) ? "all" : App.RevitVersionNumber;
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "RevKit",
                    "settings." + year + ".json"
                );
            }
        }

        public static List<string> LoadFolders()
        {
            // Any read or parse failure gives an empty list, so a damaged file looks the same as
            // having no configured folders.
            try
            {
                if (!File.Exists(FilePath)) return new List<string>();
                string json = File.ReadAllText(FilePath);
                return JsonConvert.DeserializeObject<List<string>>(json) ?? new List<string>();
            }
            catch
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Unlike loading, write errors are not caught here and reach the caller.
        /// </summary>
        public static void SaveFolders(IEnumerable<string> folders)
        {
            string dir = Path.GetDirectoryName(FilePath);
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            string json = JsonConvert.SerializeObject(folders, Formatting.Indented);
            File.WriteAllText(FilePath, json);
        }

        // ---------------------------------------------------------------------

        // First-run onboarding flag, stored as a marker file.
        private static string TutorialMarkerPath =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "RevKit",
                "tutorial.v1.done"
            );

        /// <summary>
        /// Only the file's existence is checked; the UTC timestamp written by MarkTutorialDone is
        /// never read back.
        /// </summary>
        public static bool IsTutorialDone()
        {
            try { return File.Exists(TutorialMarkerPath); }
            catch { return false; }
        }

        public static void MarkTutorialDone()
        {
            try
            {
                string dir = Path.GetDirectoryName(TutorialMarkerPath);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(TutorialMarkerPath, DateTime.UtcNow.ToString("o"));
            }
            catch { }
        }

        /// <summary>
        /// Deleting the marker makes the next IsTutorialDone call return false; a missing marker or
        /// a failed delete is ignored.
        /// </summary>
        public static void ResetTutorial()
        {
            try { if (File.Exists(TutorialMarkerPath)) File.Delete(TutorialMarkerPath); }
            catch { }
        }
    }

    /// <summary>
    /// Modal window that lets the user manage the family-library folder list.
    /// Returns DialogResult = true only when the user clicks OK; the caller
    /// then reads Folders for the new list.
    /// </summary>
    public partial class SettingsWindow : Window
    {
        private readonly System.Collections.ObjectModel.ObservableCollection<string> _folders
            = new System.Collections.ObjectModel.ObservableCollection<string>();

        public SettingsWindow(IEnumerable<string> startingFolders)
        {
            InitializeComponent();
            ThemeManager.Apply(this); // the settings window doesn't inherit the panel's resources
            // Starting folders are copied into the observable collection, so adds and removes
            // update the list box without changing the caller's sequence.
            foreach (var f in startingFolders) _folders.Add(f);
            FoldersListBox.ItemsSource = _folders;
        }

        /// <summary>
        /// Each read returns a new array snapshot of the current list.
        /// </summary>
        public string[] Folders => System.Linq.Enumerable.ToArray(_folders);

        private void AddFolder_Click(object sender, RoutedEventArgs e)
        {
            var picked = FolderPicker.Pick("Select .rfa family folder");
            // A null pick is ignored, and a path already in the list by exact string match is not
            // added a second time.
            if (picked != null && !_folders.Contains(picked))
                _folders.Add(picked);
        }

        private void RemoveFolder_Click(object sender, RoutedEventArgs e)
        {
            if (FoldersListBox.SelectedItem is string sel)
                _folders.Remove(sel);
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Async void is the event handler form here; it awaits the update prompt, passing this
        /// window and manual: true.
        /// </summary>
        private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
            => await UpdateService.PromptIfAvailableAsync(this, manual: true);
    }
}
