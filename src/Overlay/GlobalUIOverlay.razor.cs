/*
 * Renders the global UI component that each loaded module declares, and keeps that set in step
 * with module load and unload events. The components dictionary maps each module type to its
 * component type. OnInitialized fills the dictionary from modules that are already loaded. The
 * handlers then add or remove entries on the dispatcher before re-rendering.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

using Belvirex.Framework;

namespace Belvirex.Components.Overlay;

/// <summary>
/// 渲染所有模块的 UI 组件
/// </summary>
public class GlobalUIOverlay : ComponentBase, IDisposable
{
    private readonly Dictionary<Type, Type> components = [];

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        foreach (var (moduleType, componentType) in components)
        {
            __builder.OpenComponent<DynamicComponent>(0);
            __builder.AddComponentParameter(1, nameof(DynamicComponent.Type), componentType);
            // Keying by module type lets Blazor keep each instance when other modules come or go,
            // and drop only the instance of the unloaded module.
            __builder.SetKey(moduleType);
            __builder.CloseComponent();
        }
    }

    [Inject]
    private ModuleSystem ModuleSystem { get; set; } = null!;

    protected override void OnInitialized()
    {
        ModuleSystem.ModulesLoadedAsync += OnModulesLoaded;
        ModuleSystem.ModulesUnloadedAsync += OnModulesUnloaded;
        AddComponents(ModuleSystem.GetAllModules());
    }

    public void Dispose()
    {
        ModuleSystem.ModulesLoadedAsync -= OnModulesLoaded;
        ModuleSystem.ModulesUnloadedAsync -= OnModulesUnloaded;
    }

    private Task OnModulesLoaded(List<Type> moduleTypes) => InvokeAsync(() =>
    {
        AddComponents(moduleTypes);
        StateHasChanged();
    });

    private Task OnModulesUnloaded(List<Type> moduleTypes) => InvokeAsync(() =>
    {
        foreach (var removedType in moduleTypes)
        {
            components.Remove(removedType);
        }
        StateHasChanged();
    });

    private void AddComponents(IEnumerable<Type> moduleTypes)
    {
        foreach (var moduleType in moduleTypes)
        {
            // Only concrete, closed, IComponent types are kept, since DynamicComponent cannot
            // create anything else. A later load of the same module overwrites its entry.
            var globalUIComponent = ModuleSystem.GetModuleAttribute(moduleType)?.GlobalUI;
            if (globalUIComponent != null
                && !globalUIComponent.IsAbstract
                && !globalUIComponent.ContainsGenericParameters
                && typeof(IComponent).IsAssignableFrom(globalUIComponent))
            {
                components[moduleType] = globalUIComponent;
            }
        }
    }
}
