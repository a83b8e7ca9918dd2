/*
 * Holds the set of module IDs shown as enabled for a character and re-renders when CharacterSystem
 * reports that character changed. The event subscription made in OnInitialized is removed in
 * Dispose. Without a ChatActivity, the set is taken from the character's own Modules. Otherwise it
 * comes from the module instances in the activity's container.
 */
using Microsoft.AspNetCore.Components;
using Belvirex.Components.Shared.Modules;
using Belvirex.Framework;

namespace Belvirex.Components.Pages.CharacterWorkspacePage
{
    public partial class CharacterModuleUI : ComponentBase, IDisposable
    {
        [Inject] private CharacterSystem CharacterSystem { get; set; } = null!;

        [Parameter] public required Character Character { get; set; }
        [Parameter] public ChatActivity? ChatActivity { get; set; }

        private HashSet<string> enabledModules = [];

        protected override void OnInitialized()
        {
            CharacterSystem.CharacterChangedAsync += OnCharacterChangedAsync;
        }

        public void Dispose()
        {
            CharacterSystem.CharacterChangedAsync -= OnCharacterChangedAsync;
        }

        protected override void OnParametersSet()
        {
            if (ChatActivity is null)
            {
                enabledModules = Character.Modules;
                return;
            }

            // Each instance's runtime type is mapped to its module ID, and the HashSet drops
            // duplicates.
            enabledModules = ChatActivity.Container.Instances.Select(o => ModuleSystem.GetModuleID(o.GetType())).ToHashSet();
        }

        private Task OnCharacterChangedAsync(Character character)
        {
            if (Character == character)
            {
                // InvokeAsync schedules the re-render through the component's dispatcher, because
                // the event may be raised off the render thread.
                InvokeAsync(StateHasChanged);
            }
            return Task.CompletedTask;
        }
    }

}
