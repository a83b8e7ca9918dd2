// Stand-in data: a small plug-in standing in for a published Belvirex plug-in.
using Belvirex.Framework;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Belvirex.Function.TimedTask;

/// <summary>
/// The module's own editor: a note above the generated form. ModuleDetailView sets all five parameters
/// by name.
/// </summary>
public class TimedTaskEditor : ComponentBase
{
    [Parameter] public Character? Character { get; set; }
    [Parameter] public ChatActivity? ChatActivity { get; set; }
    [Parameter] public object? Module { get; set; }
    [Parameter] public object? Configuration { get; set; }
    [Parameter] public RenderFragment? DefaultUI { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "p");
        builder.AddContent(1, Module == null ? "定时任务未运行，修改保存后在下次启动时生效。" : "定时任务运行中。");
        builder.CloseElement();
        builder.AddContent(2, DefaultUI);
    }
}
