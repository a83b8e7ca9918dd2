// Stand-in data: a small plug-in standing in for a published Belvirex plug-in.
using Belvirex.Framework;
using Belvirex.Function.Todo;

namespace Belvirex.Function.TimedTask;

public class TimedTaskConfiguration
{
    public int IntervalMinutes { get; set; } = 30;
}

/// <summary>
/// Reminds of the Todo plug-in's items at a fixed interval, so this plug-in depends on that one.
/// </summary>
[Module(Name = "定时任务", Description = "按间隔提醒待办事项。", LaunchOrder = 20, EditorUI = typeof(TimedTaskEditor))]
public class TimedTaskModule : IConfigurable<TimedTaskConfiguration>
{
    public object Configuration { get; set; } = new TimedTaskConfiguration();

    public string Reminder(TodoModule todo) => $"每 {((TimedTaskConfiguration)Configuration).IntervalMinutes} 分钟提醒：{string.Join("、", todo.Items)}";
}
