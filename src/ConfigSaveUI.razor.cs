/*
 * A toolbar that saves the edited Configuration object for ConfigurableModuleType into
 * ConfigurationSystem, either under the empty storage key (global) or under Character.StorageKey
 * (per character). It can also delete a character's own entry and open the folder that holds the
 * configuration file. OnParametersSet calls UpdateStatus, which fills configFilePath and
 * hasCharacterConfig; BuildRenderTree reads those two fields to decide which buttons appear and
 * whether delete is enabled. After a save or delete, OnConfigurationChanged receives the
 * configuration now in effect, and MessageService shows the result.
 */
using AntDesign;
using Belvirex.Foundation;
using System;
using Belvirex.Framework;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using OneOf;

namespace Belvirex.Components;

public class ConfigSaveUI : ComponentBase {
    [Parameter] public Type ConfigurableModuleType { get; set; }
    [Parameter] public object Configuration { get; set; }
    [Parameter] public EventCallback<object> OnConfigurationChanged { get; set; }
    [Parameter] public Character Character { get; set; }
    [Inject] private IMessageService MessageService { get; set; }
    [Inject] private ConfigurationSystem ConfigurationSystem { get; set; }

    /// <summary>
    /// File path for the current module and key, or for the global slot when there is no Character;
    /// when null or empty, the folder button is hidden and OpenConfigFolder returns at once.
    /// </summary>
    private string configFilePath;
    /// <summary>
    /// True only when Character is set and a stored entry exists under its key; it disables both
    /// the delete Popconfirm and its button.
    /// </summary>
    private bool hasCharacterConfig;

    /// <summary>
    /// Flex with space-between around a Space of up to four items: folder (only with a path),
    /// global save (always), and character save and delete (only with a Character). Sequence
    /// numbers stay fixed per position, so the diff can match items across renders even when a
    /// conditional item drops out.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        builder.OpenElement(0, "div");
        builder.OpenComponent<Flex>(1);
        builder.AddComponentParameter(2, "Justify", (OneOf<FlexJustify, string>)FlexJustify.SpaceBetween);
        builder.AddComponentParameter(3, "Align", (OneOf<FlexAlign, string>)FlexAlign.Center);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(flexContent => {
            flexContent.OpenComponent<Space>(5);
            flexContent.AddAttribute(6, "ChildContent", (RenderFragment)(spaceContent => {
                if (!string.IsNullOrEmpty(configFilePath)) {
                    spaceContent.OpenComponent<SpaceItem>(7);
                    spaceContent.AddAttribute(8, "ChildContent", (RenderFragment)(folderItem => {
                        folderItem.OpenComponent<Tooltip>(9);
                        folderItem.AddComponentParameter(10, "Title", "打开配置文件所在目录");
                        folderItem.AddAttribute(11, "ChildContent", (RenderFragment)(tooltipContent => {
                            tooltipContent.OpenComponent<Button>(12);
                            tooltipContent.AddComponentParameter(13, "Icon", IconType.Outline.FolderOpen);
                            tooltipContent.AddComponentParameter(14, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenConfigFolder));
                            tooltipContent.CloseComponent();
                        }));
                        folderItem.CloseComponent();
                    }));
                    spaceContent.CloseComponent();
                }

                spaceContent.OpenComponent<SpaceItem>(15);
                spaceContent.AddAttribute(16, "ChildContent", (RenderFragment)(globalItem => {
                    // Popconfirm wraps the button, so SaveToGlobal runs only after the user
                    // confirms, not on the plain click.
                    globalItem.OpenComponent<Popconfirm>(17);
                    globalItem.AddComponentParameter(18, "Title", "确认保存到全局吗？所有未单独配置的角色将默认使用此配置。");
                    globalItem.AddComponentParameter(19, "OnConfirm", EventCallback.Factory.Create<MouseEventArgs>(this, SaveToGlobal));
                    globalItem.AddAttribute(20, "ChildContent", (RenderFragment)(confirmContent => {
                        confirmContent.OpenComponent<Button>(21);
                        confirmContent.AddComponentParameter(22, "Type", ButtonType.Primary);
                        confirmContent.AddComponentParameter(23, "Icon", IconType.Outline.Global);
                        confirmContent.AddAttribute(24, "ChildContent", (RenderFragment)(buttonContent => {
                            buttonContent.AddMarkupContent(25, "应用到全局");
                        }));
                        confirmContent.CloseComponent();
                    }));
                    globalItem.CloseComponent();
                }));
                spaceContent.CloseComponent();

                // Both character items depend on Character; with none, only the global save and
                // possibly the folder button render.
                if (Character != null) {
                    spaceContent.OpenComponent<SpaceItem>(26);
                    spaceContent.AddAttribute(27, "ChildContent", (RenderFragment)(characterItem => {
                        characterItem.OpenComponent<Button>(28);
                        characterItem.AddComponentParameter(29, "Icon", IconType.Outline.User);
                        characterItem.AddComponentParameter(30, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveToCharacter));
                        characterItem.AddAttribute(31, "ChildContent", (RenderFragment)(buttonContent => {
                            buttonContent.AddMarkupContent(32, "应用到角色");
                        }));
                        characterItem.CloseComponent();
                    }));
                    spaceContent.CloseComponent();
                    spaceContent.AddMarkupContent(33, "\r\n                ");
                    spaceContent.OpenComponent<SpaceItem>(34);
                    spaceContent.AddAttribute(35, "ChildContent", (RenderFragment)(deleteItem => {
                        deleteItem.OpenComponent<Popconfirm>(36);
                        deleteItem.AddComponentParameter(37, "Title", "确认删除角色独立配置吗？删除后将回退至全局配置。");
                        deleteItem.AddComponentParameter(38, "OnConfirm", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteCharacterConfig));
                        // Disabled is set on both the Popconfirm and the Button, so neither the
                        // popup nor the confirm can start a delete when no character entry exists.
                        deleteItem.AddComponentParameter(39, "Disabled", !hasCharacterConfig);
                        deleteItem.AddAttribute(40, "ChildContent", (RenderFragment)(confirmContent => {
                            confirmContent.OpenComponent<Button>(41);
                            confirmContent.AddComponentParameter(42, "Danger", true);
                            confirmContent.AddComponentParameter(43, "Icon", IconType.Outline.Delete);
                            confirmContent.AddComponentParameter(44, "Disabled", !hasCharacterConfig);
                            confirmContent.AddAttribute(45, "ChildContent", (RenderFragment)(buttonContent => {
                                buttonContent.AddMarkupContent(46, "取消角色配置\r\n                        ");
                            }));
                            confirmContent.CloseComponent();
                        }));
                        deleteItem.CloseComponent();
                    }));
                    spaceContent.CloseComponent();
                }
            }));
            flexContent.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Runs on every parameter update, for example when the parent switches Character, so the path
    /// and delete state follow the new key.
    /// </summary>
    protected override void OnParametersSet() {
        UpdateStatus();
    }

    private void UpdateStatus() {
        // With no Character the key is "", the same global slot that SaveToGlobal writes and
        // DeleteCharacterConfig reads back.
        configFilePath = ConfigurationSystem.GetConfigurationFilePath(ConfigurableModuleType, Character?.StorageKey ?? "");
        // Short-circuit keeps Character.StorageKey from being read when Character is null.
        hasCharacterConfig = Character != null && ConfigurationSystem.HasConfiguration(ConfigurableModuleType, Character.StorageKey);
    }

    /// <summary>
    /// Writes Configuration under the empty key, shows a success message, then passes the same
    /// object to the parent.
    /// </summary>
    private void SaveToGlobal() {
        ConfigurationSystem.SetConfiguration(ConfigurableModuleType, Configuration, "");
        MessageService.Success("全局配置保存成功喵！");
        OnConfigurationChanged.InvokeAsync(Configuration);
    }

    /// <summary>
    /// Stores under the character key, then UpdateStatus makes hasCharacterConfig true so delete is
    /// enabled on the next render; the parent is notified before the success message. Exceptions
    /// are logged through BelvirexLog instead of propagating.
    /// </summary>
    private async void SaveToCharacter() {
        try {
            // With no Character, nothing is saved and no message is shown.
            if (Character == null) return;
            ConfigurationSystem.SetConfiguration(ConfigurableModuleType, Configuration, Character.StorageKey);
            UpdateStatus();
            await OnConfigurationChanged.InvokeAsync(Configuration);
            await MessageService.SuccessAsync($"角色 [{Character.Name}] 的独立配置保存成功喵！");
        }
        catch (Exception ex) {
            BelvirexLog.LogError(ex);
        }
    }

    /// <summary>
    /// Removes the per-character entry and refreshes status, which makes hasCharacterConfig false.
    /// It then reads the global configuration and hands it to the parent, so the editor shows the
    /// fallback values.
    /// </summary>
    private async void DeleteCharacterConfig() {
        try {
            if (Character == null) return;
            ConfigurationSystem.DeleteConfiguration(ConfigurableModuleType, Character.StorageKey);
            UpdateStatus();
            var globalConfig = ConfigurationSystem.GetConfiguration(ConfigurableModuleType, "");
            await OnConfigurationChanged.InvokeAsync(globalConfig);
            await MessageService.SuccessAsync($"角色 [{Character.Name}] 的独立配置已删除，已回退至全局配置喵！");
        }
        catch (Exception ex) {
            BelvirexLog.LogError(ex);
        }
    }

    private void OpenConfigFolder() {
        if (string.IsNullOrEmpty(configFilePath)) return;
        try {
            // explorer.exe with /select opens the containing folder with the file highlighted; the
            // quotes keep a path with spaces as one argument. Dispose releases only the Process
            // object.
            System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{configFilePath}\"").Dispose();
        }
        catch (Exception ex) {
            // Any failure to start the process is reported as an error message instead of thrown.
            MessageService.Error("无法打开目录喵：" + ex.Message);
        }
    }
}
