/*
 * Follows ChatActivitySystem's activation events to show a progress window for the character being
 * activated, and an error window when activation fails. OnActivating records the character's name
 * and resets all state. Progress and failure events are applied only when they carry that same
 * name, and Activated hides the progress window. Handlers re-render through InvokeAsync so they
 * can run from any thread, and Dispose removes each subscription added in OnInitialized.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

using Belvirex.Components.Shared.Characters;
using Belvirex.Components.Shared.Common;
using Belvirex.Framework;

namespace Belvirex.Components.Overlay;

/// <summary>
/// 角色激活状态 UI 覆盖层
/// </summary>
public class CharacterLoadingOverlay : ComponentBase, IDisposable
{
    [Inject]
    private ChatActivitySystem ChatActivitySystem { get; set; } = null!;

    private bool isLoading = false;
    private float loadingProgress = 0;
    private string activeCharacterName = "";
    private string loadingTask = "正在初始化环境喵...";
    private Exception? activityException = null;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<CharacterLoadingUI>(0);
        __builder.AddComponentParameter(1, "Visible", isLoading);
        __builder.AddComponentParameter(2, "Title", "正在激活 " + activeCharacterName);
        __builder.AddComponentParameter(3, "TaskDescription", loadingTask);
        __builder.AddComponentParameter(4, "Progress", loadingProgress);
        __builder.CloseComponent();
        __builder.AddMarkupContent(5, "\r\n\r\n");
        __builder.OpenComponent<ErrorWindowUI>(6);
        __builder.AddComponentParameter(7, "Title", "角色激活失败喵！");
        __builder.AddComponentParameter(8, "Value", activityException);
        // Two-way binding: whatever the error window reports through ValueChanged is written back
        // to activityException.
        __builder.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<Exception>(this, (Exception value) => activityException = value));
        __builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        ChatActivitySystem.Activating += OnActivating;
        ChatActivitySystem.ActivatingProcess += OnActivatingProcess;
        ChatActivitySystem.Activated += OnActivated;
        ChatActivitySystem.ActivationFailed += OnActivationFailed;
    }

    /// <summary>
    /// Unsubscribing stops the system's events from holding this component and re-rendering it
    /// after it is removed.
    /// </summary>
    public void Dispose()
    {
        ChatActivitySystem.Activating -= OnActivating;
        ChatActivitySystem.ActivatingProcess -= OnActivatingProcess;
        ChatActivitySystem.Activated -= OnActivated;
        ChatActivitySystem.ActivationFailed -= OnActivationFailed;
    }

    private void OnActivating(Character character)
    {
        activeCharacterName = character.Name;
        isLoading = true;
        loadingProgress = 0f;
        loadingTask = "正在初始化环境喵...";
        // Clears the earlier failure so that the error window is not handed a stale exception.
        activityException = null;

        InvokeAsync(StateHasChanged);
    }

    private void OnActivated(ChatActivity chatActivity)
    {
        // Hides the progress window without comparing the character name, unlike the progress and
        // failure handlers.
        isLoading = false;

        InvokeAsync(StateHasChanged);
    }

    private void OnActivatingProcess(Character character, (string Task, float Progress) tuple)
    {
        // Matching is by name, so updates for any other character are dropped, such as progress
        // from a second activation while the first one is shown.
        if (character.Name != activeCharacterName) return;

        loadingTask = tuple.Task;
        loadingProgress = tuple.Progress;

        InvokeAsync(StateHasChanged);
    }

    private void OnActivationFailed(Character character, Exception ex)
    {
        if (character.Name != activeCharacterName) return;

        isLoading = false;
        // Setting both fields together switches the view from the progress window to the error
        // window.
        activityException = ex;

        InvokeAsync(StateHasChanged);
    }
}
