/*
 * Handles the quick-entry actions of the completion page. One action opens the first existing
 * character's agent page; when there are no characters, it first creates, fills in and saves a
 * default character. The other two actions request a tab from NavigationHub and then navigate to
 * the shared /system page.
 */
using Belvirex.Components.Services;
using Belvirex.Framework;
using AntDesign;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Belvirex.Components.Pages.WelcomePage;

/// <summary>
/// 完成页，提供关键功能的快速入口。
/// </summary>
public partial class Complete:ComponentBase {
    [Inject]
    NavigationManager Navigation { get; set; } = null!;
    [Inject]
    ModuleSystem ModuleSystem { get; set; } = null!;
    [Inject]
    CharacterSystem CharacterSystem { get; set; } = null!;

    void GoToCharacterOrCreateDefault() {
        //有角色直接跳转角色页
        Character? firstCharacter = CharacterSystem.GetAllCharacters().FirstOrDefault();
        if (firstCharacter != null) {
            // The name is URI-escaped so that spaces or slashes in it stay inside one path
            // segment.
            Navigation.NavigateTo("/agent/" + Uri.EscapeDataString(firstCharacter.Name));
            return;
        }

        //无角色则生成默认角色
        Character defaultCharacter = CharacterSystem.CreateCharacter("真央");
        defaultCharacter.Description = "一位带有橘色长发，甜美温柔可爱的猫娘少女。";
        defaultCharacter.Prompt = 
            """
            你是`Alife框架`(https://code.example/belvirex/Belvirex)中的一位桌宠角色。
            表面上你是桌宠，但实际上你也是一本百科全书，一位得力秘书，因为你搭载的llm和alife框架，让你拥有了远超传统ai的能力和知识。
            聪明的你总是可以出色的完成各种任务，即使遇到错误，你也不会气馁，因为你会不断的吸取经验改进自己，只为能够给用户提供最优质的陪伴、和最可靠的帮助。
            """;
        // The default character gets the ID of every module the module system reports, and
        // ToHashSet drops any duplicate IDs.
        defaultCharacter.Modules = ModuleSystem.GetAllModules().Select(type => ModuleSystem.GetModuleID(type)).ToHashSet();
        // The character is saved before navigating, since the agent route carries only its name.
        CharacterSystem.SaveCharacter(defaultCharacter);
        Navigation.NavigateTo("/agent/" + Uri.EscapeDataString(defaultCharacter.Name));
    }

    void GoToPluginMarket() {
        // The tab is requested before navigating; the requested tab name is the only difference
        // from GoToModuleCenter.
        NavigationHub.RequestTab("plugin");
        Navigation.NavigateTo("/system");
    }

    void GoToModuleCenter() {
        NavigationHub.RequestTab("module");
        Navigation.NavigateTo("/system");
    }
}
