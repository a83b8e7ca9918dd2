/*
 * Hosts ModuleManagementView in an editable mode inside a full-height column. The wrapper's flex
 * layout and hidden overflow give the view the whole tab area. The view itself does all of the
 * work.
 */
using AntDesign;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Belvirex.Foundation;
using Belvirex.Components.Shared.Modules;

namespace Belvirex.Components.Pages.SystemManagement;

/// <summary>
/// 模块中心标签页
/// </summary>
public class ModuleCenterTab : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "style", "height: 100%; overflow: hidden; display: flex; flex-direction: column; background: #fafafa;");
        __builder.OpenComponent<ModuleManagementView>(2);
        __builder.AddComponentParameter(3, "IsReadOnly", false);
        __builder.CloseComponent();
        __builder.CloseElement();
    }
}
