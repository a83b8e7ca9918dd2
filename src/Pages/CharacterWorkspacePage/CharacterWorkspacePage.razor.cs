/*
 * Shows one character's workspace at a route carrying its name: a left column with profile, tab
 * menu and action buttons, and a content area whose component depends on the selected tab. The
 * render tree is built by hand, and each helper is wrapped in its own region so its sequence
 * numbers can restart at zero. OnParametersSet looks up the character and its chat activity.
 * Events from ChatActivitySystem then keep the activity and the stopping flag current and request
 * a re-render through InvokeAsync, because activation and deactivation are started with Task.Run.
 * Handlers are attached in OnInitialized and removed in Dispose.
 */
using AntDesign;
using Belvirex.Components.Shared.Common;
using Belvirex.Foundation;
using Belvirex.Framework;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using OneOf;

namespace Belvirex.Components.Pages.CharacterWorkspacePage;

/// <summary>
/// The route segment binds to Name, which OnParametersSet compares to character names by exact
/// string equality.
/// </summary>
[Route("/agent/{name}")]
public class CharacterWorkspacePage : ComponentBase, IDisposable
{
    [Inject] NavigationManager Navigation { get; set; }
    [Inject] INotificationService NotificationService { get; set; }
    [Inject] ConfirmService ConfirmService { get; set; }
    [Inject] ChatActivitySystem ChatActivitySystem { get; set; }
    [Inject] CharacterSystem CharacterSystem { get; set; }
    /// <summary>
    /// Null until a character with Name is found; while null, only the loading placeholder renders,
    /// including when no character has that name.
    /// </summary>
    private Character? character;
    /// <summary>
    /// Null means the character is not running; this drives the status text, the action buttons and
    /// the history tab.
    /// </summary>
    private ChatActivity? activity;
    [Parameter] public string Name { get; set; } = "";
    
    /// <summary>
    /// Set only by the reference capture in the info tab; ActivateCharacter uses it to save edits
    /// before starting.
    /// </summary>
    private CharacterConfigUI characterConfigUI;
    
    /// <summary>
    /// Holds one of the menu keys "info", "chat", "history" or "modules"; RenderContent switches on
    /// the same strings.
    /// </summary>
    private string activeTab = "info";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (character == null)
        {
            RenderLoading(builder);
            return;
        }

        // Sequence numbers start at 7 because RenderLoading, called without a region, uses 0 to 6
        // within this same method's frame sequence.
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "style", "height: calc(100vh - 24px); margin: 12px; display: flex; overflow: hidden; background: #fff; border-radius: 8px; border: 1px solid #f0f0f0;");

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "style", "width: 200px; border-right: 1px solid #f0f0f0; display: flex; flex-direction: column; background: #fafafa;");
        // Regions give each helper its own sequence number space, so RenderProfile, RenderMenu and
        // RenderActions can all start at 0 without clashing.
        builder.OpenRegion(11);
        RenderProfile(builder, character);
        builder.CloseRegion();
        builder.OpenRegion(12);
        RenderMenu(builder);
        builder.CloseRegion();
        builder.OpenRegion(13);
        RenderActions(builder);
        builder.CloseRegion();
        builder.CloseElement();

        builder.OpenRegion(14);
        RenderContent(builder, character);
        builder.CloseRegion();

        builder.CloseElement();
    }

    private static void RenderLoading(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "padding: 50px; text-align: center; color: #fff;");
        builder.OpenComponent<Icon>(2);
        builder.AddComponentParameter(3, "Type", "loading");
        builder.AddComponentParameter(4, "Style", "font-size: 32px");
        builder.CloseComponent();
        builder.OpenElement(5, "p");
        builder.AddContent(6, "正在寻找角色喵...");
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderProfile(RenderTreeBuilder builder, Character current)
    {
        bool online = activity != null;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "padding: 24px; text-align: center; border-bottom: 1px solid #f0f0f0");

        builder.OpenComponent<Avatar>(2);
        builder.AddComponentParameter(3, "Size", (OneOf<AvatarSize, string>)AvatarSize.Large);
        builder.AddComponentParameter(4, "Style", "background: #1890ff; width: 64px; height: 64px; line-height: 64px; font-size: 24px;");
        // FirstOrDefault on the name string gives its first char as the avatar letter, so a name
        // starting with "A" shows "A".
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(content => content.AddContent(0, current.Name.FirstOrDefault())));
        builder.CloseComponent();

        builder.OpenComponent<Title>(6);
        builder.AddComponentParameter(7, "Level", 4);
        builder.AddComponentParameter(8, "Style", "margin-top: 12px; margin-bottom: 0;");
        builder.AddComponentParameter(9, "ChildContent", (RenderFragment)(content => content.AddContent(0, current.Name)));
        builder.CloseComponent();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "style", "display: flex; align-items: center; justify-content: center; gap: 8px; margin-top: 8px;");
        builder.OpenComponent<StatusDot>(12);
        builder.AddComponentParameter(13, "Online", online);
        builder.CloseComponent();
        builder.OpenComponent<Text>(14);
        builder.AddComponentParameter(15, "Type", TextElementType.Secondary);
        builder.AddComponentParameter(16, "Style", "font-size: 12px");
        builder.AddComponentParameter(17, "ChildContent", (RenderFragment)(content => content.AddContent(0, online ? "正在运行" : "待机中")));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderMenu(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "flex: 1; padding: 12px 0; overflow-y: auto; overflow-x: hidden;");
        builder.OpenComponent<Menu>(2);
        builder.AddComponentParameter(3, "Mode", MenuMode.Inline);
        // A fresh array built from activeTab on every render keeps the highlighted item in step
        // with the tab chosen by the last click.
        builder.AddComponentParameter(4, "SelectedKeys", new[] { activeTab });
        builder.AddComponentParameter(5, "Style", "background: transparent;");
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(items =>
        {
            // Each call to RenderMenuItem reuses sequence numbers 0 to 3, so every call needs its
            // own region.
            items.OpenRegion(0);
            RenderMenuItem(items, "info", IconType.Outline.Dashboard, "角色设定");
            items.CloseRegion();
            items.OpenRegion(1);
            RenderMenuItem(items, "chat", IconType.Outline.Comment, "对话看板");
            items.CloseRegion();
            items.OpenRegion(2);
            RenderMenuItem(items, "history", IconType.Outline.Book, "完整背景");
            items.CloseRegion();
            items.OpenRegion(3);
            RenderMenuItem(items, "modules", IconType.Outline.Build, "功能检视");
            items.CloseRegion();
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void RenderMenuItem(RenderTreeBuilder builder, string key, string icon, string label)
    {
        builder.OpenComponent<MenuItem>(0);
        builder.AddComponentParameter(1, "Key", key);
        // The lambda captures this item's key. Because the callback's receiver is the page, the
        // page re-renders after the click and RenderContent shows the new tab.
        builder.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { activeTab = key; }));
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<Icon>(0);
            content.AddComponentParameter(1, "Type", icon);
            content.CloseComponent();
            content.AddMarkupContent(2, " ");
            content.OpenElement(3, "span");
            content.AddContent(4, label);
            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    private void RenderActions(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "padding: 16px; border-top: 1px solid #f0f0f0");

        builder.OpenComponent<Button>(2);
        builder.AddComponentParameter(3, "Block", true);
        builder.AddComponentParameter(4, "Style", "margin-bottom: 12px;");
        builder.AddComponentParameter(5, "Icon", IconType.Outline.FolderOpen);
        builder.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenStorageDirectory));
        builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(content => content.AddContent(0, "打开存储目录")));
        builder.CloseComponent();

        // A non-running character gets only the activate button; a running one gets the stop
        // button, plus the interrupt button while stopping.
        if (activity == null)
        {
            builder.OpenComponent<Button>(8);
            builder.AddComponentParameter(9, "Type", ButtonType.Primary);
            builder.AddComponentParameter(10, "Block", true);
            builder.AddComponentParameter(11, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ActivateCharacter));
            builder.AddComponentParameter(12, "ChildContent", (RenderFragment)(content => content.AddContent(0, "激活角色")));
            builder.CloseComponent();
        }
        else
        {
            // Read from the running chat bot's cancellation source: once the current chat has been
            // broken off, the stop button is disabled and the interrupt button is hidden.
            bool interrupted = activity.ChatBot.ChatBreakTokenSource.IsCancellationRequested;

            builder.OpenComponent<Button>(13);
            builder.AddComponentParameter(14, "Danger", true);
            builder.AddComponentParameter(15, "Block", true);
            // isStopping is true between the Deactivating and Deactivated events, so the stop
            // button spins for the whole shutdown.
            builder.AddComponentParameter(16, "Loading", isStopping);
            builder.AddComponentParameter(17, "Disabled", interrupted);
            builder.AddComponentParameter(18, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DeactivateCharacter));
            builder.AddComponentParameter(19, "ChildContent", (RenderFragment)(content => content.AddContent(0, "停止运行")));
            builder.CloseComponent();

            // Offered only during a shutdown that has not yet been interrupted. Clicking it
            // cancels ChatBreakTokenSource, and the re-render that follows hides it again.
            if (isStopping && !interrupted)
            {
                builder.OpenComponent<Button>(20);
                builder.AddComponentParameter(21, "Danger", true);
                builder.AddComponentParameter(22, "Block", true);
                builder.AddComponentParameter(23, "Style", "margin-top: 8px;");
                builder.AddComponentParameter(24, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { activity!.ChatBot.ChatBreakTokenSource.Cancel(); }));
                builder.AddComponentParameter(25, "ChildContent", (RenderFragment)(content => content.AddContent(0, "打断对话")));
                builder.CloseComponent();
            }
        }

        builder.OpenComponent<Button>(26);
        builder.AddComponentParameter(27, "Danger", true);
        builder.AddComponentParameter(28, "Block", true);
        builder.AddComponentParameter(29, "Style", "margin-top: 12px;");
        builder.AddComponentParameter(30, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteCharacter));
        builder.AddComponentParameter(31, "ChildContent", (RenderFragment)(content => content.AddContent(0, "删除角色")));
        builder.CloseComponent();

        builder.CloseElement();
    }

    private void RenderContent(RenderTreeBuilder builder, Character current)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "flex: 1; display: flex; flex-direction: column;justify-content: center; overflow: hidden; background: #fff");
        // Keying the content on Name makes a route change to another character discard and
        // recreate the tab components instead of reusing them with new parameters.
        builder.SetKey(Name);

        // An activeTab value matching no case leaves the content div empty.
        switch (activeTab)
        {
            case "info":
                builder.OpenComponent<CharacterConfigUI>(2);
                builder.AddComponentParameter(3, "Character", current);
                // The capture reassigns characterConfigUI each time this component instance is
                // created.
                builder.AddComponentReferenceCapture(4, value => characterConfigUI = (CharacterConfigUI)value);
                builder.CloseComponent();
                break;
            case "chat":
                builder.OpenComponent<ChatWindowUI>(5);
                builder.AddComponentParameter(6, "Character", current);
                // activity may be null here, since the chat tab is offered whether or not the
                // character is running.
                builder.AddComponentParameter(7, "ChatActivity", activity);
                builder.CloseComponent();
                break;
            case "history":
                // The history view needs a live activity; otherwise an Empty placeholder asks the
                // user to start the character first.
                if (activity != null)
                {
                    builder.OpenComponent<ChatHistoryUI>(8);
                    builder.AddComponentParameter(9, "ChatActivity", activity);
                    builder.CloseComponent();
                }
                else
                {
                    builder.OpenComponent<Empty>(10);
                    builder.AddComponentParameter(11, "Description", (OneOf<string, bool?>)"启动角色后才可查看对话上下文喵！");
                    builder.CloseComponent();
                }
                break;
            case "modules":
                builder.OpenComponent<CharacterModuleUI>(12);
                builder.AddComponentParameter(13, "Character", current);
                builder.AddComponentParameter(14, "ChatActivity", activity);
                builder.CloseComponent();
                break;
        }

        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // All three handlers must be removed in Dispose, or ChatActivitySystem would keep calling
        // into a page that is gone.
        ChatActivitySystem.Activated += OnChatActivityActivated;
        ChatActivitySystem.Deactivated += OnChatActivityDeactivated;
        ChatActivitySystem.Deactivating += OnChatActivityDeactivating;
    }

    protected override void OnParametersSet()
    {
        // The character is looked up again on every parameter change, so a route change to another
        // name switches both character and activity, and drops the stopping state of the old one.
        var previous = character;
        // If several characters share the name, the first one returned wins. A result that differs
        // from the previous reference resets isStopping, so a stale spinner does not carry over.
        character = CharacterSystem.GetAllCharacters().FirstOrDefault(c => c.Name == Name);
        if (character != previous)
            isStopping = false;
        // Resolved again on every parameter set, so the page also picks up an activity that
        // started while it was not shown.
        activity = character is not null ? ChatActivitySystem.GetChatActivity(character) : null;
    }

    public void Dispose()
    {
        ChatActivitySystem.Activated -= OnChatActivityActivated;
        ChatActivitySystem.Deactivated -= OnChatActivityDeactivated;
        ChatActivitySystem.Deactivating -= OnChatActivityDeactivating;
    }

    private void OnChatActivityActivated(ChatActivity chatActivity)
    {
        // Events for other characters are ignored; the comparison is by reference to the character
        // found in OnParametersSet.
        if (chatActivity.Character != character) return;
        activity = chatActivity;
        InvokeAsync(StateHasChanged);
    }

    bool isStopping = false;

    private void OnChatActivityDeactivating(ChatActivity chatActivity)
    {
        // Only the activity this page currently holds can put it into the stopping state.
        if (activity != chatActivity)
            return;

        // Deactivating arrives before Deactivated, so the spinner and the interrupt button appear
        // here and are cleared when Deactivated follows.
        isStopping = true;
        InvokeAsync(StateHasChanged);
    }

    private void OnChatActivityDeactivated(ChatActivity chatActivity)
    {
        if (activity != chatActivity)
            return;
        
        // Clearing both fields together returns the actions to the single activate button and the
        // status to idle.
        isStopping = false;
        
        activity = null;
        InvokeAsync(StateHasChanged);
    }
    
    private void OpenStorageDirectory()
    {
        if (character == null) return;
    
        // The path joins the storage folder with the character's StorageKey; GetFullPath makes it
        // absolute and normalises the separators before it goes to the shell.
        var path = Path.GetFullPath($"{BelvirexPath.StorageFolderPath}/{character.StorageKey}");
        // Starts Windows Explorer at that folder. Dispose frees only this process handle and
        // leaves the Explorer window open.
        System.Diagnostics.Process.Start("explorer.exe", path).Dispose();
    }

    private void ActivateCharacter()
    {
        // The guard stops a second activation while an activity is already present.
        if (character == null || activity != null) return;
        // Unsaved edits in the config tab are saved before activation, so the activity starts from
        // the current settings. When the info tab was never opened there is nothing to save.
        characterConfigUI?.SaveCharacter();
        // Not awaited: the field activity is set later by the Activated event, not from this
        // call's result.
        Task.Run(() => ChatActivitySystem.Activate(character));
    }

    /// <summary>
    /// Like activation, this runs in the background; the Deactivating and Deactivated events, not
    /// this method, update the buttons.
    /// </summary>
    private void DeactivateCharacter()
    {
        if (character == null || activity == null) return;
        Task.Run(() => ChatActivitySystem.Deactivate(character));
    }

    private async Task DeleteCharacter()
    {
        if (character == null) return;

        // Waits for the user's answer; any result other than OK leaves everything unchanged.
        var result = await ConfirmService.Show($"确认要删除角色 [{character.Name}] 吗？此操作不可撤销！", "警告", ConfirmButtons.OKCancel, ConfirmIcon.Warning);

        if (result == ConfirmResult.OK)
        {
            if (activity != null)
            {
                // Here deactivation is awaited, unlike the stop button, so the character has fully
                // stopped before it is deleted.
                await ChatActivitySystem.Deactivate(character);
            }

            // The character's name is still read after deletion for the notice, from the object
            // this page holds.
            CharacterSystem.DeleteCharacter(character);

            NotificationService.Success(new NotificationConfig
            {
                Message = $"角色 [{character.Name}] 已删除喵。"
            });

            // Leaving the route matters: staying would make OnParametersSet find no character, and
            // the page would show the loading placeholder.
            Navigation.NavigateTo("/system");
        }
    }
}
