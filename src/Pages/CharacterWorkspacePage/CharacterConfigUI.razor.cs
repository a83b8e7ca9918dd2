/*
 * Saves or reloads the bound Character through CharacterSystem and tells the user the outcome via
 * AntDesign notifications. Both operations run on the thread pool, set isLoading for the duration,
 * and show the exception message on failure. GetModuleName turns a module's full name into a
 * display label using ModuleSystem and ModuleAttribute.
 */
using System.Reflection;
using Microsoft.AspNetCore.Components;
using AntDesign;
using Belvirex.Framework;
using Belvirex.Components.Shared.Common;

namespace Belvirex.Components.Pages.CharacterWorkspacePage;

public partial class CharacterConfigUI
{
    private bool isLoading = false;

    [Parameter] public required Character Character { get; set; }

    [Inject] private INotificationService NotificationService { get; set; } = null!;
    [Inject] private CharacterSystem CharacterSystem { get; set; } = null!;
    [Inject] private ModuleSystem ModuleSystem { get; set; } = null!;

    private string GetModuleName(string fullName)
    {
        Type? module = ModuleSystem.GetModule(fullName);
        if (module == null)
        {
            // An unresolved name is still shown, behind a marker prefix, so the label is never
            // empty.
            return "[无法识别的模块] "+fullName;
        }
        ModuleAttribute? attr = module.GetCustomAttribute<ModuleAttribute>();
        // This falls back to the type name when the attribute is absent or its Name is null.
        return attr?.Name ?? module.Name;
    }

    public async Task SaveCharacter()
    {
        isLoading = true;

        try
        {
            // Task.Run moves the save off the rendering thread onto the thread pool.
            await Task.Run(() => CharacterSystem.SaveCharacter(Character));

            NotificationService.Success(new NotificationConfig
            {
                Message = "角色配置已成功保存！"
            });
        }
        catch (Exception ex)
        {
            NotificationService.Error(new NotificationConfig { Message = "保存角色配置失败: " + ex.Message });
        }
        // This reset comes after the try/catch, so it runs on success and on caught failure;
        // StateHasChanged then re-renders to clear the loading state.
        isLoading = false;
        StateHasChanged();
    }

    private async Task LoadCharacter()
    {
        isLoading = true;
        try
        {
            await Task.Run(() => CharacterSystem.LoadCharacter(Character));
            NotificationService.Success(new NotificationConfig
            {
                Message = "角色配置已重新加载！"
            });
        }
        catch (Exception ex)
        {
            NotificationService.Error(new NotificationConfig { Message = "重新加载角色配置失败: " + ex.Message });
        }
        isLoading = false;
        StateHasChanged();
    }
}
