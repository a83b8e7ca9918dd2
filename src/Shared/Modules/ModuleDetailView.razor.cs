namespace Belvirex.Components.Shared.Modules;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using AntDesign;
using Belvirex.Components.Shared.Common;
using Belvirex.Framework;
using Belvirex.PluginContext;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using OneOf;

/// <summary>
/// 模块详情视图，用于展示单个模块的详细信息和相关UI。
/// </summary>
public class ModuleDetailView : ComponentBase
{
  /// <summary>
  /// 要展示配置信息的模块类型。
  /// </summary>
  [Parameter]
  public Type ModuleType { get; set; }

  /// <summary>
  /// 与此视图关联的聊天活动。
  /// </summary>
  [Parameter]
  public ChatActivity ChatActivity { get; set; }

  /// <summary>
  /// Its StorageKey chooses which stored configuration is loaded; when no character is set, an
  /// empty key is passed instead.
  /// </summary>
  [Parameter]
  public Character Character { get; set; }

  /// <summary>
  /// 获取或设置通知服务实例（notification）。
  /// </summary>
  [Inject]
  private INotificationService NotificationService { get; set; }

  /// <summary>
  /// 获取或设置插件上下文（plugin context）。
  /// </summary>
  [Inject]
  private PluginContext PluginContext { get; set; }

  /// <summary>
  /// Used in OnParametersSet to decide whether the module type is configurable at all and to fetch
  /// its configuration.
  /// </summary>
  [Inject]
  private ConfigurationSystem ConfigurationSystem { get; set; }

  /// <summary>
  /// 默认UI渲染片段。
  /// </summary>
  RenderFragment DefaultUI => builder =>
  {
    // When configuration is null this fragment renders nothing. It is also handed to custom
    // editors through GetParameters so they can embed the default form.
    if (configuration is not null)
    // 配置
    {
      builder.OpenComponent(0, typeof(AutoFormUI));
      builder.AddComponentParameter(1, nameof(AutoFormUI.Configuration), configuration);
      // The form reports edits through the same handler as the save panel, so the field and the
      // running module both get the new object.
      builder.AddComponentParameter(2, nameof(AutoFormUI.ConfigurationChanged), EventCallback.Factory.Create<object>(this, ConfigurationChanged));
      builder.CloseComponent();
    }
  };

  /// <summary>
  /// 模块特性。
  /// </summary>
  ModuleAttribute moduleAttribute;

  /// <summary>
  /// 对应的模块。
  /// </summary>
  object module;

  /// <summary>
  /// 配置
  /// </summary>
  object configuration;

  /// <summary>
  /// 附属插件ID
  /// </summary>
  string attachedPluginId;

  /// <summary>
  /// 是否正在重载插件
  /// </summary>
  bool isReloadingPlugin = false;

  /// <summary>
  /// Holds the last reload failure. The error window writes its value back through ValueChanged, so
  /// a change made in the window replaces this field.
  /// </summary>
  Exception exception = null;

  /// <summary>
  /// 渲染模块详情界面。
  /// </summary>
  protected override void BuildRenderTree(RenderTreeBuilder builder)
  {
    // 重载失败提示
    builder.OpenComponent<ErrorWindowUI>(0);
    builder.AddComponentParameter(1, nameof(ErrorWindowUI.Title), "插件重载失败喵！");
    builder.AddComponentParameter(2, nameof(ErrorWindowUI.Value), exception);
    builder.AddComponentParameter(3, nameof(ErrorWindowUI.ValueChanged), EventCallback.Factory.Create<Exception>(this, value => exception = value));
    builder.CloseComponent();

    // The outer column uses min-width 0 and overflow hidden so that only the editor area below
    // scrolls, not the whole view.
    builder.OpenElement(5, "div");
    builder.AddAttribute(6, "style", "display: flex; flex-direction: column; height: 100%; min-width: 0; overflow: hidden;");

    // 头部信息
    builder.OpenElement(7, "div");
    builder.AddAttribute(8, "style", "flex-shrink: 0; background: #fafafa; padding: 24px; border-radius: 8px; border: 1px solid #f0f0f0;");
    builder.OpenComponent<Flex>(9);
    builder.AddComponentParameter(10, nameof(Flex.Justify), (OneOf<FlexJustify, string>)FlexJustify.SpaceBetween);
    builder.AddComponentParameter(11, nameof(Flex.Align), (OneOf<FlexAlign, string>)FlexAlign.Center);
    builder.AddAttribute(12, nameof(Flex.ChildContent), (RenderFragment)(header =>
    {
      header.OpenElement(13, "div");

      header.OpenComponent<Title>(14);
      header.AddComponentParameter(15, nameof(Title.Level), 3);
      header.AddComponentParameter(16, nameof(Title.Style), "margin: 0 0 4px 0;");
      header.AddAttribute(17, nameof(Title.ChildContent), (RenderFragment)(content => content.AddContent(18, moduleAttribute.Name)));
      header.CloseComponent();

      // 所属插件
      header.OpenElement(20, "div");
      header.AddAttribute(21, "style", "margin-bottom: 4px; display: flex; align-items: center; gap: 6px;");
      header.OpenComponent<Icon>(22);
      header.AddComponentParameter(23, nameof(Icon.Type), IconType.Outline.Appstore);
      header.AddComponentParameter(24, nameof(Icon.Style), "font-size: 14px; color: rgba(0,0,0,0.45);");
      header.CloseComponent();
      // A null plugin id means the type is not attached to a plugin, so it gets the built-in label
      // and no reload button.
      if (attachedPluginId is null)
      {
        header.OpenComponent<Text>(25);
        header.AddComponentParameter(26, nameof(Text.Type), TextElementType.Secondary);
        header.AddAttribute(27, nameof(Text.ChildContent), (RenderFragment)(content => content.AddMarkupContent(28, "内置插件")));
        header.CloseComponent();
      }
      else
      {
        header.OpenComponent<Text>(29);
        header.AddAttribute(30, nameof(Text.ChildContent), (RenderFragment)(content => content.AddContent(31, attachedPluginId)));
        header.CloseComponent();

        header.OpenComponent<Tooltip>(33);
        header.AddComponentParameter(34, nameof(Tooltip.Title), "重载此插件");
        header.AddAttribute(35, nameof(Tooltip.ChildContent), (RenderFragment)(content =>
        {
          content.OpenComponent<Button>(36);
          content.AddComponentParameter(37, nameof(Button.Type), ButtonType.Text);
          content.AddComponentParameter(38, nameof(Button.Size), ButtonSize.Small);
          content.AddComponentParameter(39, nameof(Button.Icon), IconType.Outline.Reload);
          // Bound to isReloadingPlugin, so the button shows a spinner while ReloadPlugin is
          // running.
          content.AddComponentParameter(40, nameof(Button.Loading), isReloadingPlugin);
          content.AddComponentParameter(41, nameof(Button.OnClick), EventCallback.Factory.Create<MouseEventArgs>(this, ReloadPlugin));
          content.CloseComponent();
        }));
        header.CloseComponent();
      }
      header.CloseElement();

      // 模块类型全名
      header.OpenComponent<Text>(43);
      header.AddComponentParameter(44, nameof(Text.Type), TextElementType.Secondary);
      header.AddComponentParameter(45, nameof(Text.Copyable), true);
      header.AddAttribute(46, nameof(Text.ChildContent), (RenderFragment)(content => content.AddContent(47, ModuleType.FullName)));
      header.CloseComponent();

      header.CloseElement();

      // 启动顺序
      if (moduleAttribute.LaunchOrder != 0)
      {
        header.OpenComponent<Tag>(48);
        header.AddComponentParameter(49, nameof(Tag.Color), (OneOf<TagColor, string>)"blue");
        header.AddAttribute(50, nameof(Tag.ChildContent), (RenderFragment)(content =>
        {
          content.AddMarkupContent(51, "启动顺序: ");
          content.AddContent(52, moduleAttribute.LaunchOrder);
        }));
        header.CloseComponent();
      }
    }));
    builder.CloseComponent();

    // 描述
    builder.OpenComponent<Paragraph>(54);
    builder.AddComponentParameter(55, nameof(Paragraph.Style), "margin-top: 16px; color: rgba(0,0,0,0.65); white-space: pre-wrap");
    builder.AddAttribute(56, nameof(Paragraph.ChildContent), (RenderFragment)(content => content.AddContent(57, moduleAttribute.Description)));
    builder.CloseComponent();

    // 文档链接
    if (!string.IsNullOrEmpty(moduleAttribute.Url))
    {
      builder.OpenElement(58, "a");
      builder.AddAttribute(59, "href", moduleAttribute.Url);
      builder.AddAttribute(60, "target", "_blank");
      builder.OpenComponent<Icon>(61);
      builder.AddComponentParameter(62, nameof(Icon.Type), "link");
      builder.CloseComponent();
      builder.AddMarkupContent(63, " 项目文档");
      builder.CloseElement();
    }
    builder.CloseElement();

    // 编辑区域
    builder.OpenElement(65, "div");
    builder.AddAttribute(66, "style", "flex: 1; overflow: auto; min-width: 0; padding: 16px 0;");
    // The custom editor is used only when EditorUI is set and implements IComponent; a
    // non-component type falls back to DefaultUI.
    if (moduleAttribute.EditorUI is not null && typeof(IComponent).IsAssignableFrom(moduleAttribute.EditorUI))
    {
      builder.OpenComponent<DynamicComponent>(67);
      builder.AddComponentParameter(68, nameof(DynamicComponent.Type), moduleAttribute.EditorUI);
      // A new parameter dictionary is built on every render, so the editor always receives the
      // current module and configuration.
      builder.AddComponentParameter(69, nameof(DynamicComponent.Parameters), GetParameters());
      builder.CloseComponent();
    }
    else
    {
      builder.AddContent(70, DefaultUI);
    }
    builder.CloseElement();

    // 配置保存
    if (configuration is not null)
    {
      builder.OpenElement(71, "div");
      builder.AddAttribute(72, "style", "flex-shrink: 0; padding: 16px 0; border-top: 1px solid #f0f0f0;");
      builder.OpenComponent<ConfigSaveUI>(73);
      builder.AddComponentParameter(74, nameof(ConfigSaveUI.ConfigurableModuleType), ModuleType);
      builder.AddComponentParameter(75, nameof(ConfigSaveUI.Configuration), configuration);
      builder.AddComponentParameter(76, nameof(ConfigSaveUI.OnConfigurationChanged), EventCallback.Factory.Create<object>(this, ConfigurationChanged));
      builder.AddComponentParameter(77, nameof(ConfigSaveUI.Character), Character);
      builder.CloseComponent();
      builder.CloseElement();
    }

    builder.CloseElement();
  }

  /// <summary>
  /// 参数设置后执行的初始化逻辑。
  /// </summary>
  protected override void OnParametersSet()
  {
    // Everything is recomputed on each parameter set, so switching ModuleType refreshes the
    // attribute, instance, configuration and plugin id together.
    moduleAttribute = ModuleType.GetCustomAttribute<ModuleAttribute>();
    // Matches the exact runtime type, so subclasses do not count, and it takes the first match.
    // With no ChatActivity, module stays null and edits only touch the local configuration.
    module = ChatActivity?.Container.Instances.FirstOrDefault(instance => instance.GetType() == ModuleType);
    // A type that is not configurable clears the earlier module's configuration, so neither its form
    // nor its save panel stays.
    if (ConfigurationSystem.CanConfiguration(ModuleType))
    {
      configuration = ConfigurationSystem.GetConfiguration(ModuleType, Character?.StorageKey ?? "");
    }
    else
    {
      configuration = null;
    }
    // The result decides whether the header shows the built-in label or the plugin id with a
    // reload button.
    attachedPluginId = PluginContext.GetTypeAttachedPlugin(ModuleType);
  }

  /// <summary>
  /// 重载插件
  /// </summary>
  async Task ReloadPlugin()
  {
    // Built-in types have no plugin to reload, so the click does nothing.
    if (attachedPluginId is null)
    {
      return;
    }
    // The flag is set and a render is requested before the await, so the spinner shows while the
    // reload is still running.
    isReloadingPlugin = true;
    StateHasChanged();
    try
    {
      // Task.Run moves the reload off the render thread, so the UI can repaint during the await.
      await Task.Run(() => PluginContext.ReloadPluginDll(attachedPluginId, true));
      NotificationService.Success(new NotificationConfig
      {
        Message = $"插件 {attachedPluginId} 已重载"
      });
    }
    catch (Exception ex)
    {
      // The failure is stored instead of rethrown, which opens the error window. No success
      // notification is sent in this case.
      this.exception = ex;
    }
    finally
    {
      // Running in finally clears the spinner after both success and failure.
      isReloadingPlugin = false;
      StateHasChanged();
    }
  }

  /// <summary>
  /// 配置变更时的处理方法。
  /// </summary>
  /// <param name="newConfig">新的配置对象。</param>
  void ConfigurationChanged(object newConfig)
  {
    configuration = newConfig;
    // module is null when no running instance exists. Otherwise the cast requires the instance to
    // implement IConfigurable, and the new configuration is applied to it right away.
    if (module is not null)
    {
      ((IConfigurable)module).Configuration = newConfig;
    }
    // The render is needed so the form and save panel pick up the new configuration object.
    StateHasChanged();
  }

  /// <summary>
  /// 获取传递给编辑器组件的参数
  /// </summary>
  Dictionary<string, object> GetParameters()
  {
    // The keys must match the parameter names the editor component declares, because
    // DynamicComponent passes each entry as a parameter by name.
    return new Dictionary<string, object>
    {
      [nameof(Character)] = Character,
      [nameof(ChatActivity)] = ChatActivity,
      ["Module"] = module,
      ["Configuration"] = configuration,
      [nameof(DefaultUI)] = DefaultUI
    };
  }
}
