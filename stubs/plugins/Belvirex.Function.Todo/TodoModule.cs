// Stand-in data: a small plug-in standing in for a published Belvirex plug-in.
using System.ComponentModel;
using Belvirex.Framework;

namespace Belvirex.Function.Todo;

public class TodoConfiguration
{
    [DisplayName("启用提醒"), Description("到期前提醒角色")]
    public bool RemindEnabled { get; set; } = true;

    [DisplayName("最多待办数")]
    public int MaxItems { get; set; } = 20;

    [DisplayName("列表标题")]
    public string Title { get; set; } = "今日待办";

    [DisplayName("待办事项"), Description("每行一项")]
    public List<string> Items { get; set; } = ["喝水"];
}

[Module(Name = "待办事项", Description = "让角色记住你的待办事项。", LaunchOrder = 10, GlobalUI = typeof(TodoCornerUI))]
public class TodoModule : IConfigurable<TodoConfiguration>
{
    public object Configuration { get; set; } = new TodoConfiguration();

    public IReadOnlyList<string> Items => ((TodoConfiguration)Configuration).Items;
}
