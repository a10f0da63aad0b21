using System.Runtime.CompilerServices;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

// The add-in keeps static state (the cloud session, the licence) and reads the environment, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RevKit.Tests
{
    internal static class TestSupport
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "revkit-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>The add-in's AppData files go to a temporary home, and its service is the local replacement.</summary>
        [ModuleInitializer]
        internal static void Init()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("REVKIT_CLOUD_URL", StartServer());
        }

        /// <summary>Starts the cloud service's replacement in-process on a free loopback port.</summary>
        public static string StartServer(string feedVersion = "1.0.0")
        {
            var app = CloudServer.Host.Create(new[] { "--urls", "http://127.0.0.1:0", "--feed-version", feedVersion });
            app.StartAsync().GetAwaiter().GetResult();
            return app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        }

        /// <summary>Writes a stand-in document file (see README) and returns its path.</summary>
        public static string DocFile(string fileName, string json)
        {
            var dir = Path.Combine(Root, "docs", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, fileName);
            File.WriteAllText(path, json);
            return path;
        }

        public static UIApplication Active(string fileName, string json)
        {
            var ui = new UIApplication(new Application());
            ui.OpenAndActivateDocument(DocFile(fileName, json));
            return ui;
        }

        public static List<string> Names<T>(Document doc) where T : Element
            => new FilteredElementCollector(doc).OfClass(typeof(T)).Select(e => e.Name).OrderBy(n => n).ToList();

        public static (string Title, string MainInstruction, string MainContent) LastDialog() => TaskDialog.Shown.Last();
    }
}
