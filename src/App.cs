/*
 * Revit add-in entry point that sets up logging, shared event handlers, a dockable pane and ribbon
 * buttons at startup, and cleans up at shutdown. OnStartup installs process-wide exception
 * logging, then Initialize stores the UI application, records the Revit version and library
 * region, creates the external-event pairs, registers the pane and builds one ribbon tab with
 * three panels of buttons. The static fields let other code reach the pane and events; ShowPane
 * only works once Initialize has stored the application. Any exception thrown while initializing
 * is shown in a dialog and reported to Revit as Failed.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using RevKit.Services;

namespace RevKit
{
    public class App : IExternalApplication
    {
        /// <summary>
        /// The pane is registered and later looked up by this fixed GUID, so both uses must keep
        /// the same value or ShowPane will target a pane that was never registered.
        /// </summary>
        internal static readonly DockablePaneId PaneId =
            new DockablePaneId(new Guid("D2FADC3E-5EC9-4BAE-85C9-4C3C441A2FE1"));

        /// <summary>
        /// Null until Initialize runs, so ShowPane silently does nothing if it is called earlier.
        /// </summary>
        private static UIControlledApplication _uiApp;

        // Event-based dispatch (must be created on Revit main thread)
        internal static PlaceFamilyHandler PlaceHandler;
        /// <summary>
        /// Each handler is paired with the ExternalEvent created from it; raising the event makes
        /// Revit run that handler's Execute in API context.
        /// </summary>
        internal static ExternalEvent PlaceEvent;
        internal static TemplateImportHandler ImportHandler;
        internal static ExternalEvent ImportEvent;
        // The family harvest (places project-library families into the RevKit
        // library) runs on this event.
        internal static FamilyHarvestHandler HarvestHandler;
        internal static ExternalEvent HarvestEvent;

        /// <summary>
        /// Both stay empty until Initialize; the region also stays empty for any language MapRegion
        /// does not list.
        /// </summary>
        internal static string RevitVersionNumber = "";
        internal static string RevitLibraryRegion = "";

        internal static void ShowPane()
        {
            _uiApp?.GetDockablePane(PaneId).Show();
        }

        /// <summary>
        /// Logging is installed before Initialize so the handlers are already active if
        /// initialization throws partway through.
        /// </summary>
        public Result OnStartup(UIControlledApplication application)
        {
            InstallGlobalExceptionLogging();
            try
            {
                return Initialize(application);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"RevKit failed to load:\n\n{ex.Message}\n\n{ex.StackTrace}",
                    "RevKit Load Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return Result.Failed;
            }
        }

        /// <summary>
        /// Guards against subscribing twice, which would log every unhandled exception more than
        /// once.
        /// </summary>
        private static bool _handlersInstalled;

        private static void InstallGlobalExceptionLogging()
        {
            if (_handlersInstalled) return;
            _handlersInstalled = true;

            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                PaneProvider.Log($"[AppDomain.UnhandledException] IsTerminating={e.IsTerminating}\n{Describe(e.ExceptionObject as Exception)}");

            // CurrentDispatcher is the dispatcher of the thread running OnStartup. An exception is
            // marked handled only when its description mentions "RevKit", for example a stack
            // frame in a RevKit class; all other exceptions are passed on unhandled.
            System.Windows.Threading.Dispatcher.CurrentDispatcher.UnhandledException += (s, e) =>
            {
                var desc = Describe(e.Exception);
                PaneProvider.Log($"[Dispatcher.UnhandledException]\n{desc}");
                if (desc.Contains("RevKit"))
                {
                    e.Handled = true;
                    PaneProvider.Log("[Dispatcher.UnhandledException] Handled=true (RevKit frame found)");
                }
            };

            TaskScheduler.UnobservedTaskException += (s, e) =>
            {
                PaneProvider.Log($"[TaskScheduler.UnobservedTaskException]\n{Describe(e.Exception)}");
                // Marking the exception observed after logging tells the runtime it has been dealt
                // with.
                e.SetObserved();
            };

            PaneProvider.Log("Global exception handlers installed");
        }

        /// <summary>
        /// Walks the InnerException chain and writes one entry per level: type name, message and
        /// stack trace, outermost first. For example, a TargetInvocationException that wraps an
        /// IOException produces two entries.
        /// </summary>
        private static string Describe(Exception ex)
        {
            if (ex == null) return "(null exception object)";
            var sb = new System.Text.StringBuilder();
            for (Exception e = ex; e != null; e = e.InnerException)
                sb.AppendLine($"{e.GetType().FullName}: {e.Message}\n{e.StackTrace}");
            return sb.ToString();
        }
        private Result Initialize(UIControlledApplication application)
        {
            PaneProvider.Log("OnStartup: begin");
            _uiApp = application;
            RevitVersionNumber = application.ControlledApplication.VersionNumber;
            RevitLibraryRegion = MapRegion(application.ControlledApplication.Language);
            ThemeManager.Init();
            RevKit.Services.EntitlementManager.Init();

            // Create external event handlers for API_Access calls
            PlaceHandler = new PlaceFamilyHandler();
            PlaceEvent = ExternalEvent.Create(PlaceHandler);
            ImportHandler = new TemplateImportHandler();
            ImportEvent = ExternalEvent.Create(ImportHandler);
            HarvestHandler = new FamilyHarvestHandler();
            HarvestEvent = ExternalEvent.Create(HarvestHandler);

            // Register dockable pane
            PaneProvider.Log("OnStartup: RegisterDockablePane...");
            var provider = new PaneProvider();
            // A new PaneProvider instance is passed in here to supply the pane's content.
            application.RegisterDockablePane(PaneId, "RevKit Explorer", provider);
            PaneProvider.Log("OnStartup: RegisterDockablePane done");

            // Create ribbon tab and panel
            try { application.CreateRibbonTab("RevKit Tools"); } catch { }

            // Revit loads each command class from this path using the class's full name, so the
            // typeof(...).FullName values must name classes in this assembly.
            string thisAssemblyPath = Assembly.GetExecutingAssembly().Location;

            var panel = application.CreateRibbonPanel("RevKit Tools", "RevKit Explorer");

            var btnData = new PushButtonData("RevKitExplorer", "Explorer", thisAssemblyPath, typeof(BrowseFamiliesCommand).FullName)
            {
                ToolTip = "Browse & insert families from local library"
            };
            var btn = (PushButton)panel.AddItem(btnData);
            // LoadImage can return null, in which case the button simply has no icon.
            btn.Image = LoadImage("Resources/Icons/explorer16.png");
            btn.LargeImage = LoadImage("Resources/Icons/explorer32.png");
            btn.ToolTipImage = btn.LargeImage;

            // Upload panel — uploads the current family with metadata & thumbnail
            var uploadPanel = application.CreateRibbonPanel("RevKit Tools", "Upload");
            var uploadBtnData = new PushButtonData("UploadFamily", "Upload\nFamily", thisAssemblyPath,
                typeof(RevKit.Commands.UploadFamilyCommand).FullName)
            {
                ToolTip = "Package metadata & thumbnail and upload the current family",
                AvailabilityClassName = typeof(RevKit.Commands.FamilyCommandAvailability).FullName
            };
            var uploadBtn = (PushButton)uploadPanel.AddItem(uploadBtnData);
            uploadBtn.Image = LoadImage("Resources/Icons/upload16.png");
            uploadBtn.LargeImage = LoadImage("Resources/Icons/upload32.png");
            uploadBtn.ToolTipImage = uploadBtn.LargeImage;

            // Legends & Drafting Views panel — uploads the project and harvests its families
            var tplPanel = application.CreateRibbonPanel("RevKit Tools", "Legends & Drafting Views");
            var tplBtnData = new PushButtonData("UploadTemplate", "Upload\nProject", thisAssemblyPath,
                typeof(RevKit.Commands.UploadTemplateCommand).FullName)
            {
                ToolTip = "Extract this project's standards (view templates, sheets, families, graphics) and upload it as a firm template"
            };
            var tplBtn = (PushButton)tplPanel.AddItem(tplBtnData);
            tplBtn.Image = LoadImage("Resources/Icons/upload16.png");
            tplBtn.LargeImage = LoadImage("Resources/Icons/upload32.png");
            tplBtn.ToolTipImage = tplBtn.LargeImage;

            var harvestBtnData = new PushButtonData("HarvestFamilies", "Harvest\nFamilies", thisAssemblyPath,
                typeof(RevKit.Commands.HarvestFamiliesCommand).FullName)
            {
                ToolTip = "Pull families out of an uploaded project into the shared Family Library, each into a collection you choose"
            };
            var harvestBtn = (PushButton)tplPanel.AddItem(harvestBtnData);
            harvestBtn.Image = LoadImage("Resources/Icons/explorer16.png");
            harvestBtn.LargeImage = LoadImage("Resources/Icons/explorer32.png");
            harvestBtn.ToolTipImage = harvestBtn.LargeImage;

            PaneProvider.Log("OnStartup: complete");
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            // Each shutdown step has its own try block, so a failure in the first still lets the
            // second run, and shutdown always reports success.
            try { RevKit.Services.EntitlementManager.ReleaseSeat(); } catch { }
            try { TemplateImportHandler.CloseCached(); } catch { }
            return Result.Succeeded;
        }

        /// <summary>
        /// First tries the image as a WPF resource compiled into this assembly, using a pack URI
        /// built from the assembly's simple name. If that fails, it looks for a file at the same
        /// relative path next to the assembly. Returns null when neither works. OnLoad reads the
        /// whole image at once so no stream stays open, and Freeze makes the bitmap immutable so it
        /// can be shared across threads.
        /// </summary>
        private static System.Windows.Media.ImageSource LoadImage(string resourcePath)
        {
            try
            {
                var assemblyName = Assembly.GetExecutingAssembly().GetName().Name;
                var uri = new Uri($"pack://application:,,,/{assemblyName};component/{resourcePath}", UriKind.Absolute);
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = uri;
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
            catch { }
            // Fallback to disk
            try
            {
                var root = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
                // Forward slashes are converted to the platform separator, so
                // "Resources/Icons/upload16.png" becomes a path under the assembly's folder.
                var path = Path.Combine(root, resourcePath.Replace('/', Path.DirectorySeparatorChar));
                // A missing file returns null here instead of letting BitmapImage throw.
                if (!File.Exists(path)) return null;
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(path, UriKind.Absolute);
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Only US and UK English map to a region folder; English_GB gives English\UK, and every
        /// other language gives an empty string.
        /// </summary>
        private static string MapRegion(LanguageType lang) => lang switch
        {
            LanguageType.English_USA => "English\\US",
            LanguageType.English_GB => "English\\UK",
            _ => ""
        };
    }

    /// <summary>
    /// Manual mode means Revit opens no transaction for this command; Execute only shows the pane
    /// and does not change the document.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class BrowseFamiliesCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData cmdData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            App.ShowPane();
            return Result.Succeeded;
        }
    }
}
