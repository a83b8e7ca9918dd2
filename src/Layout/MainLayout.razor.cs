/*
 * Sends a visitor who opens the root path to "/system" when at least one character exists; other
 * paths, or no characters, leave navigation untouched.
 */
using Microsoft.AspNetCore.Components;
using Belvirex.Components.Overlay;
using Belvirex.Framework;

namespace Belvirex.Components.Layout
{
    public partial class MainLayout : LayoutComponentBase
    {
        [Inject] private NavigationManager NavigationManager { get; set; } = null!;
        [Inject] private CharacterSystem CharacterSystem { get; set; } = null!;

        protected override void OnInitialized()
        {
            // AbsolutePath drops the query and fragment, so "/?tab=1" still counts as the root.
            var path = new Uri(NavigationManager.Uri).AbsolutePath;

            if (path == "/" && CharacterSystem.GetAllCharacters().Count > 0)
            {
                NavigationManager.NavigateTo("/system", forceLoad: false, replace: false);
            }
        }
    }
}
