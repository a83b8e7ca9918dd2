/*
 * Edits the mirror settings held by the static BelvirexMirror class: a URL rewrite map and a set
 * of environment variables. OnInitialized copies both into local dictionaries, and BuildRenderTree
 * draws one editable row per entry plus an add button per section. Each row handler changes a
 * local dictionary and then passes the whole dictionary back through SaveUrlMap or SaveEnvVars.
 * The clear button empties both dictionaries and pushes both at once. Handlers are created with
 * this as the receiver, so Blazor re-renders the component after each event and the rows are
 * redrawn from the local dictionaries.
 */
using AntDesign;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Belvirex.Foundation;

namespace Belvirex.Components.Pages.SystemManagement;

/// <summary>
/// 镜像设置标签页
/// </summary>
public class MirrorSettingsTab : ComponentBase
{
    /// <summary>
    /// Used only by OnDeleteMirror, to confirm that the settings were cleared.
    /// </summary>
    [Inject]
    private INotificationService NotificationService { get; set; } = null!;

    /// <summary>
    /// URL 镜像映射（用于编辑）
    /// </summary>
    private Dictionary<string, string> MirrorUrlMap = new();

    /// <summary>
    /// 环境变量（用于编辑）
    /// </summary>
    private Dictionary<string, string> MirrorEnvironmentVariables = new();

    /// <summary>
    /// Sequence numbers are fixed per source position so Blazor's diff can match nodes between
    /// renders. Rows inside each loop reuse the same numbers and have no key, so rows are matched
    /// by position rather than by entry.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "style", "padding: 24px; height: 100%; overflow-y: auto;");

        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "style", "display: flex; justify-content: space-between; align-items: center; margin-bottom: 24px;");
        __builder.OpenElement(4, "div");
        __builder.OpenComponent<Title>(5);
        __builder.AddComponentParameter(6, "Level", 4);
        __builder.AddComponentParameter(7, "Style", "margin: 0;");
        __builder.AddAttribute(8, "ChildContent", (RenderFragment)(b => b.AddContent(9, "镜像配置")));
        __builder.CloseComponent();
        __builder.OpenComponent<Text>(11);
        __builder.AddComponentParameter(12, "Type", TextElementType.Secondary);
        __builder.AddComponentParameter(13, "Style", "font-size: 12px;");
        __builder.AddAttribute(14, "ChildContent", (RenderFragment)(b => b.AddContent(15, "配置国内镜像源以加速下载。修改后重启生效。")));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.OpenElement(17, "div");
        __builder.AddAttribute(18, "style", "display: flex; gap: 8px;");
        __builder.OpenComponent<Button>(19);
        __builder.AddComponentParameter(20, "Danger", true);
        // Wires the header button to OnDeleteMirror, which clears both sections together rather
        // than one at a time.
        __builder.AddComponentParameter(21, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnDeleteMirror));
        __builder.AddAttribute(22, "ChildContent", (RenderFragment)(b => b.AddContent(23, "清空镜像")));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();

        __builder.OpenComponent<Divider>(25);
        __builder.AddComponentParameter(26, "Style", "margin: 16px 0;");
        __builder.CloseComponent();

        __builder.OpenComponent<Title>(28);
        __builder.AddComponentParameter(29, "Level", 5);
        __builder.AddComponentParameter(30, "Style", "margin-bottom: 12px;");
        __builder.AddAttribute(31, "ChildContent", (RenderFragment)(b => b.AddContent(32, "URL 镜像映射")));
        __builder.CloseComponent();
        __builder.OpenComponent<Text>(34);
        __builder.AddComponentParameter(35, "Type", TextElementType.Secondary);
        __builder.AddComponentParameter(36, "Style", "font-size: 12px; margin-bottom: 12px; display: block;");
        __builder.AddAttribute(37, "ChildContent", (RenderFragment)(b => b.AddContent(38, "左侧为原始地址，右侧为镜像地址。进行简单的字符串替换。")));
        __builder.CloseComponent();

        __builder.OpenElement(40, "div");
        __builder.AddAttribute(41, "style", "margin-bottom: 24px;");
        // Enumerates a ToList copy of the pairs, and each lambda below captures its own item. A
        // row's handlers therefore always receive the key that row was rendered with: editing the
        // key of row "a" to "b" calls OnKeyChanged("a", "b").
        foreach (var item in MirrorUrlMap.ToList())
        {
            __builder.OpenElement(42, "div");
            __builder.AddAttribute(43, "style", "display: flex; gap: 8px; align-items: center; margin-bottom: 8px;");
            __builder.OpenComponent<Input<string>>(44);
            // Shows the current key as text, while OnChange reports both the rendered key and the
            // newly typed text.
            __builder.AddComponentParameter(45, "Value", item.Key);
            __builder.AddComponentParameter(46, "Style", "flex: 1; font-size: 12px;");
            __builder.AddComponentParameter(47, "Placeholder", "原始地址");
            __builder.AddComponentParameter(48, "OnChange", EventCallback.Factory.Create<string>(this, value => OnKeyChanged(item.Key, value)));
            __builder.CloseComponent();
            __builder.OpenComponent<Icon>(50);
            __builder.AddComponentParameter(51, "Type", IconType.Outline.ArrowRight);
            __builder.AddComponentParameter(52, "Style", "flex-shrink: 0;");
            __builder.CloseComponent();
            __builder.OpenComponent<Input<string>>(54);
            __builder.AddComponentParameter(55, "Value", item.Value);
            __builder.AddComponentParameter(56, "Style", "flex: 1; font-size: 12px;");
            __builder.AddComponentParameter(57, "Placeholder", "镜像地址");
            __builder.AddComponentParameter(58, "OnChange", EventCallback.Factory.Create<string>(this, value => OnValueChanged(item.Key, value)));
            __builder.CloseComponent();
            __builder.OpenComponent<Button>(60);
            __builder.AddComponentParameter(61, "Danger", true);
            __builder.AddComponentParameter(62, "Size", ButtonSize.Small);
            __builder.AddComponentParameter(63, "Icon", IconType.Outline.Delete);
            // Deletes by the rendered key of this row, not by whatever the input currently shows.
            __builder.AddComponentParameter(64, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnRemoveUrlMap(item.Key)));
            __builder.CloseComponent();
            __builder.CloseElement();
        }
        __builder.OpenComponent<Button>(65);
        __builder.AddComponentParameter(66, "Type", ButtonType.Dashed);
        __builder.AddComponentParameter(67, "Block", true);
        __builder.AddComponentParameter(68, "Icon", IconType.Outline.Plus);
        __builder.AddComponentParameter(69, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnAddUrlMap));
        __builder.AddComponentParameter(70, "Style", "margin-top: 8px;");
        __builder.AddAttribute(71, "ChildContent", (RenderFragment)(b => b.AddContent(72, "添加映射")));
        __builder.CloseComponent();
        __builder.CloseElement();

        __builder.OpenComponent<Divider>(74);
        __builder.AddComponentParameter(75, "Style", "margin: 16px 0;");
        __builder.CloseComponent();

        __builder.OpenComponent<Title>(77);
        __builder.AddComponentParameter(78, "Level", 5);
        __builder.AddComponentParameter(79, "Style", "margin-bottom: 12px;");
        __builder.AddAttribute(80, "ChildContent", (RenderFragment)(b => b.AddContent(81, "环境变量")));
        __builder.CloseComponent();
        __builder.OpenComponent<Text>(83);
        __builder.AddComponentParameter(84, "Type", TextElementType.Secondary);
        __builder.AddComponentParameter(85, "Style", "font-size: 12px; margin-bottom: 12px; display: block;");
        __builder.AddAttribute(86, "ChildContent", (RenderFragment)(b => b.AddContent(87, "启动 Python 进程时会自动设置这些环境变量。")));
        __builder.CloseComponent();

        __builder.OpenElement(89, "div");
        __builder.AddAttribute(90, "style", "margin-bottom: 24px;");
        // Uses the same snapshot and per-row capture as the URL rows, applied to the environment
        // variables.
        foreach (var item in MirrorEnvironmentVariables.ToList())
        {
            __builder.OpenElement(91, "div");
            __builder.AddAttribute(92, "style", "display: flex; gap: 8px; align-items: center; margin-bottom: 8px;");
            __builder.OpenComponent<Input<string>>(93);
            __builder.AddComponentParameter(94, "Value", item.Key);
            __builder.AddComponentParameter(95, "Style", "flex: 1; font-size: 12px;");
            __builder.AddComponentParameter(96, "Placeholder", "变量名");
            __builder.AddComponentParameter(97, "OnChange", EventCallback.Factory.Create<string>(this, value => OnEnvKeyChanged(item.Key, value)));
            __builder.CloseComponent();
            __builder.OpenComponent<Icon>(99);
            __builder.AddComponentParameter(100, "Type", IconType.Outline.ArrowRight);
            __builder.AddComponentParameter(101, "Style", "flex-shrink: 0;");
            __builder.CloseComponent();
            __builder.OpenComponent<Input<string>>(103);
            __builder.AddComponentParameter(104, "Value", item.Value);
            // Flex 2 against the name input's flex 1 gives the value field about twice the width.
            __builder.AddComponentParameter(105, "Style", "flex: 2; font-size: 12px;");
            __builder.AddComponentParameter(106, "Placeholder", "变量值");
            __builder.AddComponentParameter(107, "OnChange", EventCallback.Factory.Create<string>(this, value => OnEnvValueChanged(item.Key, value)));
            __builder.CloseComponent();
            __builder.OpenComponent<Button>(109);
            __builder.AddComponentParameter(110, "Danger", true);
            __builder.AddComponentParameter(111, "Size", ButtonSize.Small);
            __builder.AddComponentParameter(112, "Icon", IconType.Outline.Delete);
            __builder.AddComponentParameter(113, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnRemoveEnvVar(item.Key)));
            __builder.CloseComponent();
            __builder.CloseElement();
        }
        __builder.OpenComponent<Button>(114);
        __builder.AddComponentParameter(115, "Type", ButtonType.Dashed);
        __builder.AddComponentParameter(116, "Block", true);
        __builder.AddComponentParameter(117, "Icon", IconType.Outline.Plus);
        __builder.AddComponentParameter(118, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnAddEnvVar));
        __builder.AddComponentParameter(119, "Style", "margin-top: 8px;");
        __builder.AddAttribute(120, "ChildContent", (RenderFragment)(b => b.AddContent(121, "添加环境变量")));
        __builder.CloseComponent();
        __builder.CloseElement();

        __builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // Copies the maps into private dictionaries, so edits reach BelvirexMirror only through the
        // Set calls below.
        MirrorUrlMap = BelvirexMirror.MirrorUrlMap.ToDictionary(x => x.Key, x => x.Value);
        MirrorEnvironmentVariables = BelvirexMirror.MirrorEnvironmentVariables.ToDictionary(x => x.Key, x => x.Value);
    }

    /// <summary>
    /// Renames a URL entry and keeps its value. If newKey already exists, that entry's value is
    /// replaced: with {a: x, b: y}, renaming a to b removes a and sets b to x, which leaves {b: x}
    /// and loses y.
    /// </summary>
    private void OnKeyChanged(string oldKey, string newKey)
    {
        // Empty text is ignored so that clearing the input does not create an empty key. Unchanged
        // text is ignored to avoid a needless save.
        if (string.IsNullOrEmpty(newKey) || oldKey == newKey)
            return;

        // Nothing is saved when oldKey is no longer in the map.
        if (MirrorUrlMap.ContainsKey(oldKey))
        {
            // The value is read before Remove, because Remove discards it.
            var value = MirrorUrlMap[oldKey];
            MirrorUrlMap.Remove(oldKey);
            MirrorUrlMap[newKey] = value;
            SaveUrlMap();
        }
    }

    /// <summary>
    /// The indexer adds the key if it is absent. Empty values are accepted and saved as they are,
    /// unlike empty keys in OnKeyChanged.
    /// </summary>
    private void OnValueChanged(string key, string value)
    {
        MirrorUrlMap[key] = value;
        SaveUrlMap();
    }

    private void OnRemoveUrlMap(string key)
    {
        // Removing a missing key returns false without throwing, and the save still runs.
        MirrorUrlMap.Remove(key);
        SaveUrlMap();
    }

    /// <summary>
    /// Both the key and the value are fixed. A second click before the first placeholder is renamed
    /// only overwrites it, so at most one placeholder row exists, and an entry that already uses
    /// that key gets its value reset.
    /// </summary>
    private void OnAddUrlMap()
    {
        MirrorUrlMap["https://example.com"] = "https://mirror.example.com";
        SaveUrlMap();
    }

    /// <summary>
    /// Passes the local dictionary itself. Every URL handler except OnDeleteMirror ends here.
    /// </summary>
    private void SaveUrlMap()
    {
        BelvirexMirror.SetMirrorUrlMap(MirrorUrlMap);
    }

    /// <summary>
    /// Applies the rename rules of OnKeyChanged to variable names. Empty or unchanged names are
    /// ignored, and renaming onto an existing name replaces that variable's value.
    /// </summary>
    private void OnEnvKeyChanged(string oldKey, string newKey)
    {
        if (string.IsNullOrEmpty(newKey) || oldKey == newKey)
            return;

        if (MirrorEnvironmentVariables.ContainsKey(oldKey))
        {
            var value = MirrorEnvironmentVariables[oldKey];
            MirrorEnvironmentVariables.Remove(oldKey);
            MirrorEnvironmentVariables[newKey] = value;
            SaveEnvVars();
        }
    }

    /// <summary>
    /// Adds the variable if its name is absent, and saves empty values as they are.
    /// </summary>
    private void OnEnvValueChanged(string key, string value)
    {
        MirrorEnvironmentVariables[key] = value;
        SaveEnvVars();
    }

    private void OnRemoveEnvVar(string key)
    {
        // A missing name is ignored by Remove, and the save still runs.
        MirrorEnvironmentVariables.Remove(key);
        SaveEnvVars();
    }

    /// <summary>
    /// Uses a fixed placeholder, so repeated clicks keep a single NEW_VARIABLE entry and reset its
    /// value to "value".
    /// </summary>
    private void OnAddEnvVar()
    {
        MirrorEnvironmentVariables["NEW_VARIABLE"] = "value";
        SaveEnvVars();
    }

    private void SaveEnvVars()
    {
        // Every environment-variable handler except OnDeleteMirror ends here.
        BelvirexMirror.SetMirrorEnvironmentVariables(MirrorEnvironmentVariables);
    }

    /// <summary>
    /// Empties both local dictionaries first and then pushes the empty ones through both Set calls.
    /// The success notice is shown only after both calls return.
    /// </summary>
    private void OnDeleteMirror()
    {
        MirrorUrlMap.Clear();
        MirrorEnvironmentVariables.Clear();
        BelvirexMirror.SetMirrorUrlMap(MirrorUrlMap);
        BelvirexMirror.SetMirrorEnvironmentVariables(MirrorEnvironmentVariables);
        NotificationService.Success(new NotificationConfig
        {
            Message = "镜像配置已清空"
        });
    }
}
