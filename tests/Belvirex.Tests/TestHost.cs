using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Belvirex.Components;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Belvirex.Tests;

/// <summary>
/// Points the program's folders at a temporary folder before anything reads them, and renders the
/// real components with the services that Program registers.
/// </summary>
public static class TestHost
{
    public static readonly string RootFolder = Path.Combine(Path.GetTempPath(), "belvirex-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void PointFoldersAtTemp()
    {
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "belvirex-path.json"),
            Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                StorageFolderPath = Path.Combine(RootFolder, "Storage"),
                RuntimeFolderPath = Path.Combine(RootFolder, "Runtime"),
            }));
    }

    public static BunitContext CreateContext()
    {
        var context = new BunitContext();
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        // AntDesign's Row, TextArea and Alert read these after their first render; loose mode would answer null.
        context.JSInterop.Setup<AntDesign.JsInterop.Window>("AntDesign.interop.domInfoHelper.getWindow").SetResult(new());
        context.JSInterop.Setup<AntDesign.Internal.TextAreaInfo>("AntDesign.interop.inputHelper.getTextAreaInfo", _ => true).SetResult(new());
        context.JSInterop.Setup<AntDesign.JsInterop.HtmlElement>("AntDesign.interop.domInfoHelper.getInfo", _ => true).SetResult(new());
        Program.AddBelvirexServices(context.Services);
        // The web host supplies these in the program. No settings here, so nothing reaches outside;
        // a test that needs one registers its own configuration.
        context.Services.AddSingleton<IConfiguration>(new ConfigurationBuilder().Build());
        context.Services.AddSingleton<IHostApplicationLifetime>(new ApplicationLifetime(NullLogger<ApplicationLifetime>.Instance));
        return context;
    }

    /// <summary>
    /// Starts the listener on a free port of 127.0.0.1 and returns its base URL, ending in '/'.
    /// </summary>
    public static string StartOnLoopback(HttpListener listener)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        listener.Prefixes.Add(url);
        listener.Start();
        return url;
    }
}
