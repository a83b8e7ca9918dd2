/*
 * Renders a plugin cart as a Blazor component: either an empty-state placeholder, or a scrolling
 * list of queued packages with a status and remove button per row, plus a footer with clear,
 * install and uninstall actions. The parent owns the cart list through two-way binding, and every
 * change edits the list in place and then raises CartItemsChanged with it. Install and uninstall
 * set a busy flag, call the plugin system, show a success notification, empty the cart and raise
 * OnOperationComplete. Any exception they throw is stored and shown by the error window at the top
 * of the tree. Row status and button counts are queried from the plugin system again on every
 * render.
 */
using AntDesign;
using Belvirex.Components.Shared.Common;
using Belvirex.Framework;
using Belvirex.PluginMarket;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Belvirex.Components.Shared.Plugins
{
    public class PluginCartView : ComponentBase
    {
        [Inject]
        private INotificationService NotificationService { get; set; } = null!;

        [Inject]
        PluginSystem PluginSystem { get; set; } = null!;

        /// <summary>
        /// Bound two-way by the parent. The handlers below edit this instance with Remove or Clear
        /// instead of assigning a new list, then pass the same instance to CartItemsChanged.
        /// </summary>
        [Parameter]
        public List<PluginPackage> CartItems { get; set; } = new();

        [Parameter]
        public EventCallback<List<PluginPackage>> CartItemsChanged { get; set; }

        /// <summary>
        /// Raised only after a successful install or uninstall, once the cart has been emptied and
        /// CartItemsChanged has fired.
        /// </summary>
        [Parameter]
        public EventCallback OnOperationComplete { get; set; }

        /// <summary>
        /// While true, the clear button is disabled and the install and uninstall buttons show
        /// their loading state.
        /// </summary>
        private bool isOperating;
        /// <summary>
        /// Bound to ErrorWindowUI's Value, and reset by it through ValueChanged, so the window can
        /// clear the error it shows.
        /// </summary>
        private Exception operException;

        /// <summary>
        /// Counts every cart item, whatever its install status and whether a latest version exists.
        /// </summary>
        private int InstallableCount => CartItems.Count;

        /// <summary>
        /// Asks the plugin system about each item every time it is read. One render reads it twice,
        /// for the Disabled flag and for the label.
        /// </summary>
        private int UninstallableCount => CartItems.Count(p => PluginSystem.IsInstalled(p.Id));

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Rendered first and outside the flex container, so an error can show in both the
            // empty and the filled layout.
            builder.OpenComponent<ErrorWindowUI>(0);
            builder.AddComponentParameter(1, "Value", operException);
            builder.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<Exception>(this, value => operException = value));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\r\n\r\n");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "style", "display: flex; flex-direction: column; height: 100%;");

            // The empty-state branch draws only the placeholder icon and texts. No action buttons
            // exist here.
            if (CartItems.Count == 0)
            {
                builder.OpenElement(6, "div");
                builder.AddAttribute(7, "style", "flex: 1; display: flex; flex-direction: column; align-items: center; justify-content: center; opacity: 0.6;");

                builder.OpenComponent<Icon>(8);
                builder.AddComponentParameter(9, "Type", IconType.Outline.ShoppingCart);
                builder.AddComponentParameter(10, "Style", "font-size: 48px; margin-bottom: 16px;");
                builder.CloseComponent();
                builder.AddMarkupContent(11, "\r\n            ");

                builder.OpenComponent<Text>(12);
                builder.AddComponentParameter(13, "Style", "font-size: 14px; margin-bottom: 8px;");
                builder.AddAttribute(14, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(15, "购物车为空")));
                builder.CloseComponent();
                builder.AddMarkupContent(16, "\r\n            ");

                builder.OpenComponent<Text>(17);
                builder.AddComponentParameter(18, "Type", TextElementType.Secondary);
                builder.AddComponentParameter(19, "Style", "font-size: 12px;");
                builder.AddAttribute(20, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(21, "\r\n                点击插件卡片上的 + 按钮添加插件\r\n            ")));
                builder.CloseComponent();

                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(22, "div");
                builder.AddAttribute(23, "style", "flex: 1; overflow-y: auto; padding: 12px 0;");

                // Iterates a ToList copy of the cart, not the parameter list itself.
                foreach (var item in CartItems.ToList())
                {
                    // The status has three cases. If not installed, the row gets the first-install
                    // label in blue. If installed with an update, it gets the upgrade label in
                    // amber. If installed without an update, it gets the reinstall label in green.
                    var installed = PluginSystem.IsInstalled(item.Id);
                    var hasUpdate = PluginSystem.HasUpdate(item);
                    var statusText = installed ? (hasUpdate ? "待升级" : "可重装") : "待安装";
                    var statusColor = installed ? (hasUpdate ? "#faad14" : "#52c41a") : "#1890ff";

                    // Each row reuses the same sequence numbers and has no @key, so Blazor's diff
                    // matches rows by position. Removing one item re-renders the rows after it in
                    // place.
                    builder.OpenElement(24, "div");
                    builder.AddAttribute(25, "style", "display: flex; align-items: center; gap: 12px; padding: 12px; border-bottom: 1px solid #f0f0f0;");

                    builder.OpenElement(26, "div");
                    builder.AddAttribute(27, "style", "flex-shrink: 0; width: 32px; height: 32px; background: #e6f7ff; border-radius: 8px; display: flex; align-items: center; justify-content: center;");
                    builder.OpenComponent<Icon>(28);
                    builder.AddComponentParameter(29, "Type", IconType.Outline.Appstore);
                    builder.AddComponentParameter(30, "Style", "font-size: 14px; color: #1890ff;");
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.AddMarkupContent(31, "\r\n                    ");

                    builder.OpenElement(32, "div");
                    builder.AddAttribute(33, "style", "flex: 1; min-width: 0;");
                    builder.OpenElement(34, "div");
                    builder.AddAttribute(35, "style", "font-size: 13px; font-weight: 600; color: rgba(0,0,0,0.85); overflow: hidden; text-overflow: ellipsis; white-space: nowrap;");
                    builder.AddContent(36, item.Name);
                    builder.CloseElement();
                    builder.AddMarkupContent(37, "\r\n                        ");
                    builder.OpenElement(38, "div");
                    builder.AddAttribute(39, "style", "font-size: 11px; color: rgba(0,0,0,0.45); display: flex; align-items: center; gap: 8px;");
                    builder.OpenElement(40, "span");
                    builder.AddContent(41, item.Id);
                    builder.CloseElement();
                    builder.AddMarkupContent(42, "\r\n                            ");
                    builder.OpenElement(43, "span");
                    builder.AddAttribute(44, "style", "color: " + statusColor + ";");
                    builder.AddContent(45, statusText);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(46, "\r\n                    ");

                    builder.OpenComponent<Button>(47);
                    builder.AddComponentParameter(48, "Type", ButtonType.Link);
                    builder.AddComponentParameter(49, "Danger", true);
                    builder.AddComponentParameter(50, "Size", ButtonSize.Small);
                    // foreach gives each iteration its own item variable, so each row's button
                    // removes its own package.
                    builder.AddComponentParameter(51, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveFromCart(item)));
                    builder.AddAttribute(52, "ChildContent", (RenderFragment)(content =>
                    {
                        content.OpenComponent<Icon>(53);
                        content.AddComponentParameter(54, "Type", IconType.Outline.Close);
                        content.CloseComponent();
                    }));
                    builder.CloseComponent();

                    builder.CloseElement();
                }

                builder.CloseElement();

                builder.OpenElement(55, "div");
                builder.AddAttribute(56, "style", "flex-shrink: 0; padding: 12px 0; border-top: 1px solid #f0f0f0; display: flex; gap: 8px;");

                builder.OpenComponent<Button>(57);
                builder.AddComponentParameter(58, "Danger", true);
                builder.AddComponentParameter(59, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearCart));
                // Clearing is blocked during an operation, so the list the running install or
                // uninstall will clear stays unchanged until it finishes.
                builder.AddComponentParameter(60, "Disabled", isOperating);
                builder.AddComponentParameter(61, "Style", "flex: 1;");
                builder.AddAttribute(62, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(63, "\r\n                清空\r\n            ")));
                builder.CloseComponent();
                builder.AddMarkupContent(64, "\r\n            ");

                builder.OpenComponent<Button>(65);
                builder.AddComponentParameter(66, "Type", ButtonType.Primary);
                builder.AddComponentParameter(67, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, InstallSelected));
                builder.AddComponentParameter(68, "Loading", isOperating);
                // The label lambda reads the count again at render time, so the shown number
                // follows the current cart size.
                builder.AddComponentParameter(69, "Disabled", InstallableCount == 0);
                builder.AddComponentParameter(70, "Style", "flex: 2;");
                builder.AddAttribute(71, "ChildContent", (RenderFragment)(content =>
                {
                    if (InstallableCount > 0)
                        content.AddContent(72, $"安装 ({InstallableCount})");
                    else
                        content.AddContent(73, "无可安装项");
                }));
                builder.CloseComponent();
                builder.AddMarkupContent(74, "\r\n            ");

                builder.OpenComponent<Button>(75);
                builder.AddComponentParameter(76, "Danger", true);
                builder.AddComponentParameter(77, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, UninstallSelected));
                builder.AddComponentParameter(78, "Loading", isOperating);
                // Disabled when no cart item is installed. For example, a cart of three packages
                // that are not yet installed gives 0, so the button is disabled and shows the
                // fallback label.
                builder.AddComponentParameter(79, "Disabled", UninstallableCount == 0);
                builder.AddComponentParameter(80, "Style", "flex: 2;");
                builder.AddAttribute(81, "ChildContent", (RenderFragment)(content =>
                {
                    if (UninstallableCount > 0)
                        content.AddContent(82, $"卸载 ({UninstallableCount})");
                    else
                        content.AddContent(83, "无可卸载项");
                }));
                builder.CloseComponent();

                builder.CloseElement();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// List.Remove drops the first entry equal to item. If none matches, nothing changes, but
        /// the parent is still notified.
        /// </summary>
        private async Task RemoveFromCart(PluginPackage item)
        {
            CartItems.Remove(item);
            await CartItemsChanged.InvokeAsync(CartItems);
        }

        /// <summary>
        /// Empties the shared list in place and notifies the parent. The plugin system is not
        /// touched.
        /// </summary>
        private async Task ClearCart()
        {
            CartItems.Clear();
            await CartItemsChanged.InvokeAsync(CartItems);
        }

        /// <summary>
        /// Pairs each package with its latest version, mapping null to an empty string and then
        /// dropping those pairs. For example, a three-item cart where one package has no latest
        /// version installs two, and the notification reports 2. If nothing is left, it returns
        /// before setting the busy flag.
        /// </summary>
        private async Task InstallSelected()
        {
            var toInstall = CartItems
                .Select(p => new KeyValuePair<PluginPackage, string>(p, PluginSystem.GetLatestVersion(p) ?? string.Empty))
                .Where(x => !string.IsNullOrEmpty(x.Value))
                .ToList();

            if (toInstall.Count == 0) return;

            // Calling StateHasChanged before the first await lets the loading state render while
            // the install runs.
            isOperating = true;
            StateHasChanged();

            try
            {
                // InstallPlugins runs inside Task.Run on the thread pool, and the handler awaits
                // it.
                await Task.Run(() => PluginSystem.InstallPlugins(toInstall));
                NotificationService.Success(new NotificationConfig { Message = $"成功安装/升级 {toInstall.Count} 个插件" });
                // Runs only on success, so the cart keeps its items after a failure and the user
                // can retry.
                CartItems.Clear();
                await CartItemsChanged.InvokeAsync(CartItems);
                await OnOperationComplete.InvokeAsync();
            }
            catch (Exception ex)
            {
                // The exception is swallowed here and shown through the bound error window on the
                // re-render below. An exception thrown by the parent's callbacks inside the try is
                // caught here too.
                operException = ex;
            }

            // Reached on both success and failure, because the catch does not rethrow, so the busy
            // flag is always released.
            isOperating = false;
            StateHasChanged();
        }

        private async Task UninstallSelected()
        {
            // Only installed items are passed on. Items that are not installed stay in the cart
            // but are still removed by the Clear on success.
            var toUninstall = CartItems.Where(p => PluginSystem.IsInstalled(p.Id)).ToList();
            if (toUninstall.Count == 0) return;

            isOperating = true;
            StateHasChanged();

            try
            {
                // Unlike install, this awaits the plugin system's task directly, with no Task.Run
                // wrapper.
                await PluginSystem.UninstallPlugins(toUninstall);
                NotificationService.Success(new NotificationConfig { Message = $"成功卸载 {toUninstall.Count} 个插件" });
                // Empties the whole cart, including items that were skipped because they were not
                // installed.
                CartItems.Clear();
                await CartItemsChanged.InvokeAsync(CartItems);
                await OnOperationComplete.InvokeAsync();
            }
            catch (Exception ex)
            {
                operException = ex;
            }

            isOperating = false;
            StateHasChanged();
        }
    }
}
