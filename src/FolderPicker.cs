namespace RevKit
{
    public static class FolderPicker
    {
        /// <summary>The folder the user picked, or null when the dialog was cancelled.</summary>
        public static string Pick(string title)
        {
            var dlg = new Microsoft.Win32.OpenFolderDialog { Title = title };
            return dlg.ShowDialog() == true ? dlg.FolderName : null;
        }
    }
}
