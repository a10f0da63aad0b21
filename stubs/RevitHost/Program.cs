// Stand-in for Revit as a host: does Revit's part in loading the add-in and no more. It reads the .addin
// manifest, loads the assembly it names, creates the application class and calls OnStartup with the Revit
// stand-in, prints the panes and ribbon buttons registered, and calls OnShutdown.
// Usage: dotnet run --project stubs/RevitHost -- src/bin/Debug/net8.0-windows/RevKit.addin
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;

var manifest = Path.GetFullPath(args.Length > 0 ? args[0] : "src/bin/Debug/net8.0-windows/RevKit.addin");
var addin = XDocument.Load(manifest).Root!.Element("AddIn")!;
var dll = Path.Combine(Path.GetDirectoryName(manifest)!, (string)addin.Element("Assembly")!);
var type = Assembly.LoadFrom(dll).GetType((string)addin.Element("FullClassName")!, true)!;
var app = (IExternalApplication)Activator.CreateInstance(type)!;
Console.WriteLine($"Loaded {type.FullName} from {dll}");

var ui = new UIControlledApplication(new ControlledApplication("2025"));
try
{
    Console.WriteLine("OnStartup: " + app.OnStartup(ui));
}
catch (Exception ex)
{
    // Start-up uses WPF (message box, dispatcher, icons), which exists on Windows only.
    Console.WriteLine($"OnStartup stopped where WPF is first needed: {ex.GetType().Name}: {ex.Message}");
}
foreach (var pane in ui.Panes) Console.WriteLine("Pane: " + pane.Title);
foreach (var panel in ui.Panels)
    foreach (var item in panel.GetItems())
        Console.WriteLine($"Button: {panel.Tab} / {panel.Name} / {item.Name} -> {((PushButton)item).ClassName}");
Console.WriteLine("OnShutdown: " + app.OnShutdown(ui));
