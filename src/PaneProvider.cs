/*
 * Hands Revit the RevKit dockable pane content, building the families browser once and falling
 * back to an error label if that fails; the static Log helper appends timestamped lines to a
 * startup log that other handlers also write to.
 */
using System;
using System.IO;
using System.Windows.Controls;
using Autodesk.Revit.UI;

namespace RevKit
{
    /// <summary>
    /// Registers <see cref="FamiliesBrowserPanel"/> as a WPF Revit dockable pane.
    /// </summary>
    public class PaneProvider : IDockablePaneProvider
    {
        private FamiliesBrowserPanel _panel;

        public void SetupDockablePane(DockablePaneProviderData data)
        {
            Log("SetupDockablePane called");
            try
            {
                // The panel is cached in the field, so a repeated setup call gives Revit the same
                // instance instead of building a new one.
                if (_panel == null)
                {
                    Log("Creating FamiliesBrowserPanel...");
                    _panel = new FamiliesBrowserPanel();
                    Log("FamiliesBrowserPanel created OK");
                }
                data.FrameworkElement = _panel;
                data.VisibleByDefault = false;
                Log("SetupDockablePane completed OK");
            }
            catch (Exception ex)
            {
                Log($"EXCEPTION in SetupDockablePane: {ex}");
                // Revit still gets an element, so a construction failure shows its message inside
                // the pane.
                data.FrameworkElement = new Label { Content = "RevKit failed to load:\n" + ex.Message };
                data.VisibleByDefault = false;
            }
        }

        // Simple diagnostic log under %AppData%\RevKit\startup.log.
        internal static void Log(string message)
        {
            // Every logging error is swallowed, so Log can be called from catch blocks without
            // raising a second exception.
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RevKit");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "startup.log"),
                    $"[{DateTime.Now:HH:mm:ss.fff}] {message}{Environment.NewLine}");
            }
            catch { }
        }
    }
}
