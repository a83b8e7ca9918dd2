// Stand-in data: a small plug-in standing in for a published Belvirex plug-in.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Belvirex.Function.Todo;

/// <summary>
/// The module's global UI: a small note in the corner of every page.
/// </summary>
public class TodoCornerUI : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "position: fixed; right: 16px; bottom: 16px; padding: 4px 8px; background: #fffbe6; border: 1px solid #ffe58f; border-radius: 4px; pointer-events: none;");
        builder.AddContent(2, "待办插件已加载");
        builder.CloseElement();
    }
}
