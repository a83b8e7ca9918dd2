/*
 * Keeps at most one running ChatActivity per character. Activate builds the character's modules
 * through the service provider, gives each its configuration for that character and adds a new
 * ChatBot, and only then publishes the activity. Deactivate runs one shared stop task: it halts
 * the chat, disposes the modules in reverse order and only then removes the activity. One lock
 * guards the three collections, and every event is raised outside it. A second Activate during a
 * start returns at once, and a second Deactivate receives the running stop task.
 */
using Belvirex.Foundation;
using Microsoft.Extensions.DependencyInjection;

namespace Belvirex.Framework;

/// <summary>
/// Starts and stops characters. Every event may be raised off the renderer's thread.
/// </summary>
public class ChatActivitySystem(IServiceProvider services, ModuleSystem moduleSystem, ConfigurationSystem configurationSystem, StorageSystem storageSystem)
{
    /// <summary>
    /// An entry is added only after every module and the chat were made, so GetChatActivity never
    /// returns a half-built activity.
    /// </summary>
    private readonly Dictionary<Character, ChatActivity> activities = [];
    /// <summary>
    /// Characters whose Activate is running; the entry is removed on success and on failure.
    /// </summary>
    private readonly HashSet<Character> starting = [];
    /// <summary>
    /// The one stop task per character, removed by StopAsync when it ends.
    /// </summary>
    private readonly Dictionary<Character, Task> stopping = [];
    private readonly object activitiesLock = new();

    public event Action<Character>? Activating;
    public event Action<Character, (string Task, float Progress)>? ActivatingProcess;
    public event Action<ChatActivity>? Activated;
    public event Action<Character, Exception>? ActivationFailed;
    public event Action<ChatActivity>? Deactivating;
    public event Action<ChatActivity>? Deactivated;

    public bool IsActivated(Character character) => GetChatActivity(character) != null;

    public ChatActivity? GetChatActivity(Character character)
    {
        lock (activitiesLock)
            return activities.GetValueOrDefault(character);
    }

    /// <summary>
    /// Creates the character's modules in launch order and its chat. A failure disposes what was made
    /// and raises ActivationFailed instead of throwing.
    /// </summary>
    public async Task Activate(Character character)
    {
        lock (activitiesLock)
        {
            // Returns with no event when the character runs, is stopping (it is still in
            // activities) or is already starting; HashSet.Add gives false to the second caller.
            if (activities.ContainsKey(character) || !starting.Add(character))
                return;
        }
        Activating?.Invoke(character);
        var instances = new List<object>();
        try
        {
            var moduleTypes = new List<Type>();
            foreach (var id in character.Modules)
            {
                if (moduleSystem.GetModule(id) is { } type)
                    moduleTypes.Add(type);
                else
                    BelvirexLog.LogWarning($"角色 {character.Name} 的模块 {id} 无法识别，已跳过");
            }
            // OrderBy is stable, so modules with equal LaunchOrder keep the character's listed
            // order. A type without a ModuleAttribute throws here, inside the try, and the
            // activation fails.
            moduleTypes = [.. moduleTypes.OrderBy(t => moduleSystem.GetModuleAttribute(t)!.LaunchOrder)];
            for (var i = 0; i < moduleTypes.Count; i++)
            {
                var type = moduleTypes[i];
                var name = moduleSystem.GetModuleAttribute(type)!.Name ?? type.Name;
                // Progress is split into Count + 1 steps so that the chat step gets a share: with
                // two modules it reports 0, 0.33, then 0.67 before the chat is made, and 1 at the
                // end.
                ActivatingProcess?.Invoke(character, ($"正在启动模块 {name}...", (float)i / (moduleTypes.Count + 1)));
                // Constructor arguments come from the service provider. A constructor that throws
                // jumps to the catch, and instances then holds every module made before it.
                var instance = ActivatorUtilities.CreateInstance(services, type);
                instances.Add(instance);
                if (instance is IConfigurable configurable)
                    configurable.Configuration = configurationSystem.GetConfiguration(type, character.StorageKey);
            }
            ActivatingProcess?.Invoke(character, ("正在读取对话上下文...", (float)moduleTypes.Count / (moduleTypes.Count + 1)));
            // The LLM settings are read at each activation, so an edit takes effect at the next
            // start.
            var chatBot = new ChatBot(character, storageSystem.GetObject(LlmSettings.StorageKey, new LlmSettings()));
            var activity = new ChatActivity(character, chatBot, new ModuleContainer(instances));
            // Publishing the activity and leaving the starting set in one lock means no caller
            // sees the character as neither starting nor running.
            lock (activitiesLock)
            {
                activities[character] = activity;
                starting.Remove(character);
            }
            ActivatingProcess?.Invoke(character, ("激活完成", 1f));
            Activated?.Invoke(activity);
        }
        catch (Exception exception)
        {
            // Reverse creation order, the same order StopAsync uses.
            instances.Reverse();
            await DisposeModulesAsync(instances);
            lock (activitiesLock)
                starting.Remove(character);
            BelvirexLog.LogError(exception);
            ActivationFailed?.Invoke(character, exception);
        }
    }

    /// <summary>
    /// A second call while the character stops waits for the same stop.
    /// </summary>
    public Task Deactivate(Character character)
    {
        lock (activitiesLock)
        {
            // A character that is still starting is not in activities yet, so Deactivate does
            // nothing for it.
            if (!activities.TryGetValue(character, out var activity))
                return Task.CompletedTask;
            // The task is created under the lock, so concurrent callers share one StopAsync;
            // Task.Run moves the handlers and the awaits off the caller's thread.
            if (!stopping.TryGetValue(character, out var stop))
                stopping[character] = stop = Task.Run(() => StopAsync(activity));
            return stop;
        }
    }

    /// <summary>
    /// The activity stays registered until the very end, so IsActivated stays true while the chat
    /// stops and the modules are disposed.
    /// </summary>
    private async Task StopAsync(ChatActivity activity)
    {
        Deactivating?.Invoke(activity);
        // Modules are disposed only after the chat's StopAsync has completed.
        await activity.ChatBot.StopAsync();
        await DisposeModulesAsync(activity.Container.Instances.Reverse());
        lock (activitiesLock)
        {
            activities.Remove(activity.Character);
            stopping.Remove(activity.Character);
        }
        Deactivated?.Invoke(activity);
    }

    /// <summary>
    /// A module's disposal error is logged and the loop goes on to the next module.
    /// IAsyncDisposable is preferred when a type implements both interfaces.
    /// </summary>
    private static async Task DisposeModulesAsync(IEnumerable<object> instances)
    {
        foreach (var instance in instances)
        {
            try
            {
                if (instance is IAsyncDisposable asyncDisposable)
                    await asyncDisposable.DisposeAsync();
                else if (instance is IDisposable disposable)
                    disposable.Dispose();
            }
            catch (Exception exception)
            {
                BelvirexLog.LogError(exception);
            }
        }
    }
}
