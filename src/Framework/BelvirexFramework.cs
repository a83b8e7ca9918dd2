using Belvirex.Foundation;
using Microsoft.Extensions.DependencyInjection;

namespace Belvirex.Framework;

public static class BelvirexFramework
{
    /// <summary>
    /// What start-up needs before the UI: the folders and mirrors in force, and the systems created, which
    /// loads the characters and the module tree.
    /// </summary>
    public static Task InitBelvirex(IServiceProvider services) => Task.Run(() =>
    {
        BelvirexLog.LogInfo($"数据目录: {BelvirexPath.StorageFolderPath}");
        BelvirexLog.LogInfo($"运行目录: {BelvirexPath.RuntimeFolderPath}");
        BelvirexMirror.SetupEnvironment();
        services.GetRequiredService<StorageSystem>();
        services.GetRequiredService<ConfigurationSystem>();
        var characterSystem = services.GetRequiredService<CharacterSystem>();
        characterSystem.LoadCharacters();
        var characters = characterSystem.GetAllCharacters();
        BelvirexLog.LogInfo($"已加载 {characters.Count} 个角色");
        var modules = services.GetRequiredService<ModuleSystem>().GetAllModules();
        BelvirexLog.LogInfo($"已发现 {modules.Count()} 个内置模块");
        services.GetRequiredService<ChatActivitySystem>();
    });
}
