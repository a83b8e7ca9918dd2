/*
 * Renders one PluginPackage as a clickable card in a plugin list: an icon with a badge for install
 * and update state, the name, an optional author, a cart toggle, and a description that falls back
 * to the Id. Install state is queried from the injected PluginSystem on every render.
 * OnInitialized subscribes to PluginSynced and Dispose unsubscribes, so a sync triggers a
 * re-render while the card lives. Card clicks report the package through OnClick. The cart button
 * reports the desired new cart state through OnToggleCart, while IsInCart itself stays owned by
 * the parent.
 */
using System;
using System.Threading.Tasks;
using AntDesign;
using Belvirex.PluginMarket;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Belvirex.Components.Shared.Plugins;

/// <summary>
/// IDisposable is needed so the PluginSynced handler is removed when the card leaves the page.
/// </summary>
public class PluginCardUI : ComponentBase, IDisposable {
    [Inject] private Belvirex.Framework.PluginSystem PluginSystem { get; set; }

    [Parameter]
    public PluginPackage PluginPackage { get; set; }

    /// <summary>
    /// Controlled by the parent; the card never changes it and only requests the opposite value
    /// through OnToggleCart.
    /// </summary>
    [Parameter]
    public bool IsInCart { get; set; } = false;

    [Parameter]
    public EventCallback<bool> OnToggleCart { get; set; }

    [Parameter]
    public EventCallback<PluginPackage> OnClick { get; set; }

    /// <summary>
    /// Stylesheet emitted as raw markup after each card. The min-width: 0 on plugin-info lets the
    /// name and author ellipsis truncate inside the flex row.
    /// </summary>
    private const string CardStyles =
        "<style>\r\n    .plugin-card {\r\n        background: #fff;\r\n        border: 1px solid #f0f0f0;\r\n        border-radius: 6px;\r\n        padding: 10px;\r\n        cursor: pointer;\r\n        transition: all 0.3s;\r\n        height: 100%;\r\n        display: flex;\r\n        flex-direction: column;\r\n    }\r\n\r\n" +
        "    .plugin-card:hover {\r\n        border-color: #1890ff;\r\n        box-shadow: 0 2px 8px rgba(24, 144, 255, 0.15);\r\n        transform: translateY(-1px);\r\n    }\r\n\r\n" +
        "    .plugin-card-header {\r\n        display: flex;\r\n        align-items: center;\r\n        margin-bottom: 8px;\r\n        gap: 8px;\r\n    }\r\n\r\n" +
        "    .plugin-icon {\r\n        width: 32px;\r\n        height: 32px;\r\n        background: #e6f7ff;\r\n        border-radius: 8px;\r\n        display: flex;\r\n        align-items: center;\r\n        justify-content: center;\r\n    }\r\n\r\n" +
        "    .plugin-info {\r\n        flex: 1;\r\n        min-width: 0;\r\n    }\r\n\r\n" +
        "    .plugin-name {\r\n        font-size: 13px;\r\n        font-weight: 600;\r\n        color: rgba(0, 0, 0, 0.85);\r\n        overflow: hidden;\r\n        text-overflow: ellipsis;\r\n        white-space: nowrap;\r\n    }\r\n\r\n" +
        "    .plugin-author {\r\n        font-size: 11px;\r\n        color: rgba(0, 0, 0, 0.45);\r\n        overflow: hidden;\r\n        text-overflow: ellipsis;\r\n        white-space: nowrap;\r\n    }\r\n\r\n" +
        "    .plugin-actions {\r\n        display: flex;\r\n        align-items: center;\r\n        gap: 8px;\r\n        flex-shrink: 0;\r\n    }\r\n\r\n" +
        "    .plugin-meta {\r\n    }\r\n</style>";

    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "plugin-card");
        // A click anywhere on the card goes to HandleClick, except where a child stops
        // propagation.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleClick));
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "plugin-card-header");
        // Queried on each render rather than cached, so the re-render after PluginSynced shows the
        // new state.
        bool installed = PluginSystem.IsInstalled(PluginPackage.Id);
        // The update check runs only for installed plugins. Installed with an update gives a
        // warning dot, installed without one gives a processing dot, and not installed shows no
        // dot because Dot is false.
        bool hasUpdate = installed && PluginSystem.HasUpdate(PluginPackage);
        builder.OpenComponent<Badge>(5);
        builder.AddComponentParameter(6, "Status", hasUpdate ? BadgeStatus.Warning : BadgeStatus.Processing);
        builder.AddComponentParameter(7, "Dot", installed);
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(badgeContent => {
            badgeContent.OpenElement(9, "div");
            badgeContent.AddAttribute(10, "class", "plugin-icon");
            badgeContent.OpenComponent<Icon>(11);
            badgeContent.AddComponentParameter(12, "Type", IconType.Outline.Appstore);
            badgeContent.AddComponentParameter(13, "Style", "font-size: 16px; color: #1890ff;");
            badgeContent.CloseComponent();
            badgeContent.CloseElement();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(14, "\r\n        ");
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "plugin-info");
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "plugin-name");
        builder.AddContent(19, PluginPackage.Name);
        builder.CloseElement();
        // The author line is left out when Author is null or empty; the name line always renders.
        if (!string.IsNullOrEmpty(PluginPackage.Author)) {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "plugin-author");
            builder.AddContent(22, PluginPackage.Author);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(23, "\r\n        ");
        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "plugin-actions");
        builder.OpenComponent<Tooltip>(26);
        builder.AddComponentParameter(27, "Title", IsInCart ? "移出购物车" : "添加到购物车");
        builder.AddAttribute(28, "ChildContent", (RenderFragment)(tooltipContent => {
            tooltipContent.OpenComponent<Button>(29);
            tooltipContent.AddComponentParameter(30, "Type", IsInCart ? ButtonType.Primary : ButtonType.Default);
            tooltipContent.AddComponentParameter(31, "Size", ButtonSize.Small);
            tooltipContent.AddComponentParameter(32, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleCart));
            // Stops the button click from bubbling to the card's onclick, so toggling the cart
            // does not also fire OnClick.
            tooltipContent.AddComponentParameter(33, "OnClickStopPropagation", true);
            tooltipContent.AddComponentParameter(34, "Style", "width: 28px; height: 28px; min-width: 28px; padding: 0; border-radius: 50%;");
            tooltipContent.AddAttribute(35, "ChildContent", (RenderFragment)(buttonContent => {
                buttonContent.OpenComponent<Icon>(36);
                buttonContent.AddComponentParameter(37, "Type", "shopping-cart");
                buttonContent.AddComponentParameter(38, "Theme", IconThemeType.Fill);
                buttonContent.CloseComponent();
            }));
            tooltipContent.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(39, "\r\n\r\n    ");
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "plugin-meta");
        builder.OpenComponent<Text>(42);
        builder.AddComponentParameter(43, "Type", TextElementType.Secondary);
        // The line-clamp style limits the description to two lines, with an ellipsis after that.
        builder.AddComponentParameter(44, "Style", "font-size: 11px; display: -webkit-box; -webkit-line-clamp: 2; -webkit-box-orient: vertical; overflow: hidden; text-overflow: ellipsis;");
        builder.AddAttribute(45, "ChildContent", (RenderFragment)(textContent => {
            // A null, empty or whitespace-only Description shows the package Id instead.
            textContent.AddContent(46, string.IsNullOrWhiteSpace(PluginPackage.Description) ? PluginPackage.Id : PluginPackage.Description);
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(47, "\r\n\r\n");
        builder.AddMarkupContent(48, CardStyles);
    }

    protected override void OnInitialized() {
        // Must stay paired with the removal in Dispose, or PluginSystem keeps a reference to this
        // card.
        PluginSystem.PluginSynced += OnPluginSynced;
    }

    public void Dispose() {
        PluginSystem.PluginSynced -= OnPluginSynced;
    }

    private void OnPluginSynced() {
        // InvokeAsync runs StateHasChanged on the renderer's dispatcher, because the event is not
        // raised through a UI callback.
        InvokeAsync(StateHasChanged);
    }

    private async Task HandleClick() {
        await OnClick.InvokeAsync(PluginPackage);
    }

    /// <summary>
    /// Sends the negated flag: when IsInCart is false the parent receives true, meaning add.
    /// </summary>
    private async Task ToggleCart() {
        await OnToggleCart.InvokeAsync(!IsInCart);
    }
}
