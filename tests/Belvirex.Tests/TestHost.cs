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
        // AntDesign's Row and TextArea read these after their first render; loose mode would answer null.
        context.JSInterop.Setup<AntDesign.JsInterop.Window>("AntDesign.interop.domInfoHelper.getWindow").SetResult(new());
        context.JSInterop.Setup<AntDesign.Internal.TextAreaInfo>("AntDesign.interop.inputHelper.getTextAreaInfo", _ => true).SetResult(new());
        Program.AddBelvirexServices(context.Services);
        // The web host supplies these in the program. No settings here, so nothing reaches outside;
        // a test that needs one registers its own configuration.
        context.Services.AddSingleton<IConfiguration>(new ConfigurationBuilder().Build());
        context.Services.AddSingleton<IHostApplicationLifetime>(new ApplicationLifetime(NullLogger<ApplicationLifetime>.Instance));
        return context;
    }
}
