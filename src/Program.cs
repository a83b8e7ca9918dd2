using Belvirex.Components.Services;
using Belvirex.Foundation;
using Belvirex.Framework;
using ElectronNET.API;
using ElectronNET.API.Entities;

namespace Belvirex.Components;

public class Program
{
    public static IServiceProvider ServiceProvider { get; private set; } = null!;

    public static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.UseElectron(args);
        // Serves the framework's and packages' assets from a build as well as from a publish.
        builder.WebHost.UseStaticWebAssets();

        builder.Services.AddRazorComponents().AddInteractiveServerComponents();
        AddBelvirexServices(builder.Services);

        var app = builder.Build();
        ServiceProvider = app.Services;
        ClientEnvironment.Configuration = app.Configuration;

        app.UseAntiforgery();
        app.MapStaticAssets();
        app.MapRazorComponents<App>().AddInteractiveServerRenderMode();

        if (HybridSupport.IsElectronActive)
            app.Lifetime.ApplicationStarted.Register(() => _ = OpenElectronWindowAsync());

        app.Run();
    }

    /// <summary>
    /// Every system is one instance for the whole program: start-up resolves them from the root provider
    /// and the pages inject the same ones.
    /// </summary>
    public static void AddBelvirexServices(IServiceCollection services)
    {
        services.AddAntDesign();
        services.AddSingleton<StorageSystem>();
        services.AddSingleton<ConfigurationSystem>();
        services.AddSingleton<ModuleSystem>();
        services.AddSingleton<CharacterSystem>();
        services.AddSingleton<ChatActivitySystem>();
        services.AddSingleton<Belvirex.PluginContext.PluginContext>();
        services.AddSingleton<PluginSystem>();
        services.AddSingleton<ChatMessageService>();
        services.AddSingleton<ClientUpgrade>();
    }

    /// <summary>
    /// The renderer sends request-close instead of closing; the running characters are stopped before
    /// the program exits.
    /// </summary>
    private static async Task OpenElectronWindowAsync()
    {
        Electron.IpcMain.On("request-close", async _ =>
        {
            var chatActivitySystem = ServiceProvider.GetRequiredService<ChatActivitySystem>();
            var characters = ServiceProvider.GetRequiredService<CharacterSystem>().GetAllCharacters();
            foreach (var character in characters.Where(chatActivitySystem.IsActivated))
            {
                try
                {
                    await chatActivitySystem.Deactivate(character);
                }
                catch (Exception exception)
                {
                    BelvirexLog.LogError(exception);
                }
            }
            Electron.App.Exit(0);
        });
        await Electron.WindowManager.CreateWindowAsync(new BrowserWindowOptions
        {
            Width = 1280,
            Height = 800,
            WebPreferences = new WebPreferences { NodeIntegration = true, ContextIsolation = false },
        });
    }
}
