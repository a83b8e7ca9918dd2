/*
 * Navigation menu that redraws when the character list changes or a chat activity starts or stops,
 * and creates characters from a typed name. Handlers are attached in OnInitialized and detached in
 * Dispose, so the injected systems keep no reference to a disposed menu.
 */
using Belvirex.Framework;
using AntDesign;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Belvirex.Components.Layout;

public partial class NavMenu : IDisposable
{
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private ChatActivitySystem ChatActivitySystem { get; set; } = null!;
    [Inject] private CharacterSystem CharacterSystem { get; set; } = null!;

    private string newCharacterName = "";
    private bool isCreating;

    protected override void OnInitialized()
    {
        // 同时监听“名单变更”和“运行状态变更”，确保底部图标层面的实时同步
        CharacterSystem.CharacterListChanged += Refresh;
        ChatActivitySystem.Activated += OnActivityChanged;
        ChatActivitySystem.Deactivated += OnActivityChanged;
    }

    private void OnActivityChanged(ChatActivity _) => Refresh();

    /// <summary>
    /// Events can arrive off the render thread, so the redraw goes through InvokeAsync.
    /// </summary>
    private void Refresh() => InvokeAsync(StateHasChanged);

    private void OnConfirmCreate()
    {
        // Blank or whitespace names are ignored, and the creation form stays open.
        if (string.IsNullOrWhiteSpace(newCharacterName)) return;

        var newChar = CharacterSystem.CreateCharacter(newCharacterName);
        // Saved before navigating, so the character's page has stored data to open.
        CharacterSystem.SaveCharacter(newChar);

        isCreating = false;
        // The created character's own name: a name whose folder is taken gives the existing character.
        Navigation.NavigateTo($"/agent/{Uri.EscapeDataString(newChar.Name)}");
        newCharacterName = "";
    }

    public void Dispose()
    {
        CharacterSystem.CharacterListChanged -= Refresh;
        ChatActivitySystem.Activated -= OnActivityChanged;
        ChatActivitySystem.Deactivated -= OnActivityChanged;
    }
}
