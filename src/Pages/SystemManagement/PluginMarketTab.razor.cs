/*
 * Shows the online plugin catalogue as a paged card grid that can be searched, filtered by author
 * and tags, and used to collect plugins into a cart for the cart view to act on. Data moves
 * through three arrays: UpdatePluginOptions builds allPlugins from the plugin system,
 * FilterPlugins narrows it to filteredPlugins, and PagePlugins slices one page into pagedPlugins
 * for rendering. Any change to view mode, search text, author, tags, page or page size re-enters
 * this chain at the right step. After the first render, script helpers watch the grid container's
 * size, and OnContainerResized recomputes how many cards fit on a page. Syncs raised by the plugin
 * system also rebuild the list through the PluginSynced subscription, which DisposeAsync removes.
 */
using Belvirex.Components.Shared.Common;
using Belvirex.Components.Shared.Plugins;
using Belvirex.Framework;
using Belvirex.PluginMarket;
using AntDesign;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using OneOf;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Belvirex.Components.Pages.SystemManagement
{
	/// <summary>
	/// Renders by hand through BuildRenderTree. Each sequence number is tied to one place in the
	/// code, so the diff can match nodes across renders. Numbers inside loops, such as 99 for each
	/// tag or 165 for each card, repeat for every item.
	/// </summary>
	public class PluginMarketTab : ComponentBase, IAsyncDisposable
	{
		[Inject] StorageSystem StorageSystem { get; set; }
		[Inject] IJSRuntime JsRuntime { get; set; }
		[Inject] PluginSystem PluginSystem { get; set; }

		/// <summary>
		/// Holds either "all" or "installed", as set by the radio group. Only the value "installed"
		/// changes how UpdatePluginOptions builds allPlugins.
		/// </summary>
		private string viewMode = "all";
		/// <summary>
		/// True while FetchOnlinePlugin is running. It swaps the grid for a spinner, hides the
		/// pager and shows a loading state on the reload button.
		/// </summary>
		private bool isFetching;
		/// <summary>
		/// Is shown by ErrorWindowUI whenever it is not null. That component passes a new value
		/// back through ValueChanged, which is how the error gets cleared.
		/// </summary>
		private Exception? operException;
		private string searchText = "";
		private string authorSearchText = "";
		/// <summary>
		/// Tag state: true means the plugin must have the tag, false means it must not, and an
		/// absent key means the tag is ignored. Keys are the spellings taken from allTags, compared
		/// case-insensitively as allTags groups them, so a sync that changes a tag's first-seen
		/// spelling keeps its selection.
		/// </summary>
		private readonly Dictionary<string, bool> selectedTags = new(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Narrows only the tag list inside the popover. It never affects which plugins are
		/// filtered.
		/// </summary>
		private string tagSearchText = "";
		private int currentPage = 1;
		/// <summary>
		/// Starts at 12 and is replaced by ApplyPageSize once the container has been measured.
		/// </summary>
		private int pageSize = 12;
		/// <summary>
		/// Distinct tags of allPlugins, most frequent first. When this array is empty, the whole
		/// tag bar is left out of the page.
		/// </summary>
		private string[] allTags = Array.Empty<string>();
		private string[] authorOptions = Array.Empty<string>();
		/// <summary>
		/// The first stage of the pipeline: allPlugins feeds filteredPlugins, which feeds
		/// pagedPlugins. Only pagedPlugins is drawn as cards.
		/// </summary>
		private PluginPackage[] allPlugins = Array.Empty<PluginPackage>();
		private PluginPackage[] filteredPlugins = Array.Empty<PluginPackage>();
		private PluginPackage[] pagedPlugins = Array.Empty<PluginPackage>();
		/// <summary>
		/// Compared by plugin Id, not by reference, both when cards show their in-cart state and in
		/// ToggleCart. The cart view can replace the whole list through CartItemsChanged.
		/// </summary>
		private List<PluginPackage> cartItems = new();
		/// <summary>
		/// The plugin shown in the detail modal. A non-null value is what makes the modal visible.
		/// </summary>
		private PluginPackage? inspectingPlugin;
		/// <summary>
		/// Created once after the first render so the resize observer in script can call
		/// OnContainerResized. It is disposed in DisposeAsync.
		/// </summary>
		private DotNetObjectReference<PluginMarketTab>? dotnetRef;
		private bool showCartModal;
		private bool showNoticeModal;
		private bool hideNoticeAnimation;
		/// <summary>
		/// Colours for included tags. GetTagColor picks one from a tag's string hash, so the same
		/// tag gets the same colour for the life of the process.
		/// </summary>
		private readonly string[] tagColorPool = ["#f50", "#2db7f5", "#87d068", "#108ee9", "#f56a00", "#722ed1", "#eb2f96", "#52c41a", "#1890ff", "#faad14"];

		/// <summary>
		/// Rounds up so a partial last page still counts. For example, 25 filtered plugins with a
		/// page size of 12 gives 3 pages.
		/// </summary>
		private int TotalPages => (int)Math.Ceiling((double)filteredPlugins.Length / pageSize);

		// ==================== 界面 ====================

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			// The root column holds the header, the search and tag bar, and the grid area, with
			// the modals after it. The root hides overflow, so only the grid area's inner sizing
			// decides how many cards are visible.
			builder.OpenElement(0, "div");
			builder.AddAttribute(1, "style", "height: 100%; overflow: hidden; display: flex; flex-direction: column; background: #fafafa;");
			builder.AddAttribute(2, "xmlns", "http://www.w3.org/1999/html");

			// 顶部区域
			builder.OpenElement(3, "div");
			builder.AddAttribute(4, "style", "padding: 12px 16px; border-bottom: 1px solid #f0f0f0; display: flex; justify-content: space-between; align-items: center; background: #fff;");
			builder.OpenElement(5, "div");
			builder.AddAttribute(6, "style", "display: flex; align-items: center; gap: 4px;");
			builder.OpenComponent<Title>(7);
			builder.AddComponentParameter(8, "Level", 4);
			builder.AddComponentParameter(9, "Style", "margin: 0;");
			builder.AddAttribute(10, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(11, "插件市场")));
			builder.CloseComponent();
			builder.OpenComponent<Tooltip>(13);
			builder.AddComponentParameter(14, "Title", "使用插件前必读的安全须知");
			builder.AddAttribute(15, "ChildContent", (RenderFragment)(tooltip =>
			{
				tooltip.OpenComponent<Button>(16);
				tooltip.AddComponentParameter(17, "Type", ButtonType.Link);
				tooltip.AddComponentParameter(18, "Icon", IconType.Outline.InfoCircle);
				tooltip.AddComponentParameter(19, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => showNoticeModal = true));
				// The warning button keeps bouncing by default. The notice-paused class stops the
				// animation while the notice modal is open or once the user has opted out through
				// hideNoticeAnimation.
				tooltip.AddComponentParameter(20, "Class", "notice-btn" + (showNoticeModal || hideNoticeAnimation ? " notice-paused" : ""));
				tooltip.AddAttribute(21, "ChildContent", (RenderFragment)(button => button.AddMarkupContent(22, "使用须知")));
				tooltip.CloseComponent();
			}));
			builder.CloseComponent();
			builder.CloseElement();

			builder.OpenComponent<Flex>(24);
			builder.AddComponentParameter(25, "Gap", (OneOf<FlexGap, string>)"12");
			builder.AddComponentParameter(26, "Align", (OneOf<FlexAlign, string>)FlexAlign.Center);
			builder.AddAttribute(27, "ChildContent", (RenderFragment)(flex =>
			{
				flex.OpenComponent<RadioGroup<string>>(28);
				// Choosing a radio calls ChangeViewMode, which rebuilds allPlugins and every
				// option list derived from it, instead of just re-filtering.
				flex.AddComponentParameter(29, "Value", viewMode);
				flex.AddComponentParameter(30, "ValueChanged", EventCallback.Factory.Create<string>(this, ChangeViewMode));
				flex.AddAttribute(31, "ChildContent", (RenderFragment)(group =>
				{
					group.OpenComponent<Radio<string>>(32);
					group.AddComponentParameter(33, "Value", "all");
					group.AddAttribute(34, "ChildContent", (RenderFragment)(radio => radio.AddMarkupContent(35, "全部插件")));
					group.CloseComponent();
					group.OpenComponent<Radio<string>>(37);
					group.AddComponentParameter(38, "Value", "installed");
					group.AddAttribute(39, "ChildContent", (RenderFragment)(radio => radio.AddMarkupContent(40, "已安装")));
					group.CloseComponent();
				}));
				flex.CloseComponent();

				flex.OpenComponent<Tooltip>(42);
				flex.AddComponentParameter(43, "Title", "重载插件市场");
				flex.AddAttribute(44, "ChildContent", (RenderFragment)(tooltip =>
				{
					tooltip.OpenComponent<Button>(45);
					tooltip.AddComponentParameter(46, "Type", ButtonType.Link);
					tooltip.AddComponentParameter(47, "Icon", IconType.Outline.CloudDownload);
					// Starts a sync. The list itself is rebuilt only when the plugin system raises
					// PluginSynced, because FetchOnlinePlugin does not call UpdatePluginOptions.
					tooltip.AddComponentParameter(48, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, FetchOnlinePlugin));
					tooltip.AddComponentParameter(49, "Loading", isFetching);
					tooltip.CloseComponent();
				}));
				flex.CloseComponent();

				flex.OpenComponent<Tooltip>(51);
				flex.AddComponentParameter(52, "Title", "打开市场目录");
				flex.AddAttribute(53, "ChildContent", (RenderFragment)(tooltip =>
				{
					tooltip.OpenComponent<Button>(54);
					tooltip.AddComponentParameter(55, "Type", ButtonType.Link);
					tooltip.AddComponentParameter(56, "Icon", IconType.Outline.FolderOpen);
					tooltip.AddComponentParameter(57, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenPluginFolder));
					tooltip.CloseComponent();
				}));
				flex.CloseComponent();

				flex.OpenComponent<PluginUpgradeButton>(59);
				flex.CloseComponent();

				flex.OpenComponent<Badge>(61);
				// The badge count follows cartItems.Count on each render, so ToggleCart and
				// CartItemsChanged both end in a re-render.
				flex.AddComponentParameter(62, "Count", cartItems.Count);
				flex.AddAttribute(63, "ChildContent", (RenderFragment)(badge =>
				{
					badge.OpenComponent<Button>(64);
					badge.AddComponentParameter(65, "Type", ButtonType.Primary);
					badge.AddComponentParameter(66, "Shape", ButtonShape.Round);
					badge.AddComponentParameter(67, "Icon", IconType.Outline.ShoppingCart);
					badge.AddComponentParameter(68, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => showCartModal = true));
					badge.AddAttribute(69, "ChildContent", (RenderFragment)(button => button.AddMarkupContent(70, "购物车")));
					badge.CloseComponent();
				}));
				flex.CloseComponent();
			}));
			builder.CloseComponent();
			builder.CloseElement();

			// 搜索和标签区域
			builder.OpenElement(72, "div");
			builder.AddAttribute(73, "style", "padding: 8px 16px; background: #fff; border-bottom: 1px solid #f0f0f0;");
			builder.OpenElement(74, "div");
			builder.AddAttribute(75, "style", "display: flex; gap: 8px; align-items: center;");
			builder.OpenComponent<Search>(76);
			builder.AddComponentParameter(77, "Placeholder", "搜索插件名称、ID、描述...");
			// Filtering runs only when a search is submitted. Typing only stores the text in
			// searchText through ValueChanged, so the grid does not change on each keystroke.
			builder.AddComponentParameter(78, "OnSearch", EventCallback.Factory.Create<string>(this, () => FilterPlugins(true)));
			builder.AddComponentParameter(79, "Style", "flex: 1;");
			builder.AddComponentParameter(80, "Value", searchText);
			builder.AddComponentParameter(81, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => searchText = value));
			builder.AddComponentParameter(82, "ValueExpression", (Expression<Func<string>>)(() => searchText));
			builder.CloseComponent();

			builder.OpenComponent<AutoComplete<string>>(84);
			builder.AddComponentParameter(85, "Options", authorOptions);
			builder.AddComponentParameter(86, "Placeholder", "作者筛选");
			builder.AddComponentParameter(87, "Style", "flex: 1; min-width: 180px;");
			builder.AddComponentParameter(88, "AllowFilter", true);
			// Picking a suggested author and typing free text both store the value and re-filter
			// right away, going back to page one. The match in FilterPlugins is a case-insensitive
			// substring, not an exact name.
			builder.AddComponentParameter(90, "OnSelectionChange", EventCallback.Factory.Create<AutoCompleteOption>(this, (AutoCompleteOption e) =>
			{
				authorSearchText = e.Value?.ToString() ?? "";
				FilterPlugins(true);
			}));
			builder.AddComponentParameter(91, "OnInput", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
			{
				authorSearchText = e.Value?.ToString() ?? "";
				FilterPlugins(true);
			}));
			builder.AddComponentParameter(92, "Value", authorSearchText);
			builder.AddComponentParameter(93, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => authorSearchText = value));
			builder.AddComponentParameter(94, "ValueExpression", (Expression<Func<string>>)(() => authorSearchText));
			builder.CloseComponent();
			builder.CloseElement();

			// The tag bar is skipped when no plugin in allPlugins has any tags.
			if (allTags.Length > 0)
			{
				builder.OpenElement(95, "div");
				builder.AddAttribute(96, "style", "display: flex; gap: 6px; align-items: center; margin-top: 8px; flex-wrap: wrap;");
				builder.OpenElement(97, "div");
				// Is clipped to a fixed height, so only the first rows of the most frequent tags
				// are visible. The popover search next to it reaches every tag.
				builder.AddAttribute(98, "style", "display: flex; flex-wrap: wrap; gap: 6px; max-height: 54px; overflow: hidden; flex: 1; min-width: 0;");
				foreach (var tag in allTags)
				{
					builder.OpenComponent<Tag>(99);
					builder.AddComponentParameter(100, "Color", (OneOf<TagColor, string>)GetTagColor(tag));
					builder.AddComponentParameter(101, "Style", GetTagStyle(tag));
					// Each click moves the tag one step through the cycle in ToggleTag: ignored,
					// then required, then excluded, then ignored again.
					builder.AddComponentParameter(102, "OnClick", EventCallback.Factory.Create(this, () => ToggleTag(tag)));
					builder.AddAttribute(103, "ChildContent", (RenderFragment)(content =>
					{
						content.AddContent(104, GetTagPrefix(tag));
						content.AddContent(105, tag);
					}));
					builder.CloseComponent();
				}
				builder.CloseElement();

				builder.OpenComponent<Popover>(107);
				builder.AddComponentParameter(108, "Trigger", new Trigger[] { Trigger.Click });
				builder.AddComponentParameter(109, "Placement", Placement.BottomRight);
				builder.AddAttribute(110, "ChildContent", (RenderFragment)(popover =>
				{
					popover.OpenComponent<Tag>(111);
					popover.AddComponentParameter(112, "Style", "cursor: pointer; flex-shrink: 0;");
					popover.AddAttribute(113, "ChildContent", (RenderFragment)(searchTag =>
					{
						searchTag.OpenComponent<Icon>(114);
						searchTag.AddComponentParameter(115, "Type", IconType.Outline.Search);
						searchTag.CloseComponent();
					}));
					popover.CloseComponent();
				}));
				builder.AddAttribute(116, "ContentTemplate", (RenderFragment)(template =>
				{
					template.OpenElement(117, "div");
					template.AddAttribute(118, "style", "width: 200px;");
					template.OpenComponent<Input<string>>(119);
					template.AddComponentParameter(120, "Placeholder", "搜索标签...");
					template.AddComponentParameter(121, "Size", InputSize.Small);
					template.AddComponentParameter(122, "Value", tagSearchText);
					template.AddComponentParameter(123, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => tagSearchText = value));
					template.AddComponentParameter(124, "ValueExpression", (Expression<Func<string>>)(() => tagSearchText));
					template.CloseComponent();
					template.OpenElement(126, "div");
					template.AddAttribute(127, "style", "max-height: 200px; overflow-y: auto; margin-top: 8px;");
					// Lists only the tags whose text contains tagSearchText, ignoring case. An
					// empty search shows every tag, and clicks share the same ToggleTag state as
					// the inline tags.
					foreach (var tag in allTags.Where(t => string.IsNullOrEmpty(tagSearchText) || t.Contains(tagSearchText, StringComparison.OrdinalIgnoreCase)))
					{
						template.OpenComponent<Tag>(128);
						template.AddComponentParameter(129, "Color", (OneOf<TagColor, string>)GetTagColor(tag));
						template.AddComponentParameter(130, "Style", GetTagStyle(tag));
						template.AddComponentParameter(131, "OnClick", EventCallback.Factory.Create(this, () => ToggleTag(tag)));
						template.AddAttribute(132, "ChildContent", (RenderFragment)(content =>
						{
							content.AddContent(133, GetTagPrefix(tag));
							content.AddContent(134, tag);
						}));
						template.CloseComponent();
					}
					template.CloseElement();
					template.CloseElement();
				}));
				builder.CloseComponent();
				builder.CloseElement();
			}
			builder.CloseElement();

			// 插件列表（自适应容器大小）
			builder.OpenElement(136, "div");
			builder.AddAttribute(137, "style", "flex: 1; display: flex; flex-direction: column; min-height: 0; min-width: 0;");
			builder.OpenElement(138, "div");
			// The resize script finds this element by its id, so renaming it would stop page-size
			// measurement.
			builder.AddAttribute(139, "id", "pluginMarketContainer");
			builder.AddAttribute(140, "style", "flex: 1; overflow: hidden; padding: 12px; min-width: 0; display: flex; align-items: center; justify-content: center;");
			// The spinner replaces the grid for the whole fetch, even when plugins are already
			// loaded.
			if (isFetching)
			{
				builder.OpenComponent<Spin>(141);
				builder.AddComponentParameter(142, "Tip", "加载中...");
				builder.AddComponentParameter(143, "Style", "display: flex; justify-content: center; padding: 48px;");
				builder.CloseComponent();
			}
			else if (filteredPlugins.Length == 0)
			{
				// Tells apart an empty catalogue, which prompts the user to fetch, from filters
				// that matched nothing, which shows the empty result.
				if (allPlugins.Length == 0)
				{
					builder.OpenElement(144, "div");
					builder.AddAttribute(145, "style", "display: flex; flex-direction: column; align-items: center; justify-content: center; height: 100%; opacity: 0.6;");
					builder.OpenComponent<Icon>(146);
					builder.AddComponentParameter(147, "Type", IconType.Outline.CloudDownload);
					builder.AddComponentParameter(148, "Style", "font-size: 48px; margin-bottom: 16px;");
					builder.CloseComponent();
					builder.OpenComponent<AntDesign.Text>(150);
					builder.AddComponentParameter(151, "Style", "font-size: 14px; margin-bottom: 8px;");
					builder.AddAttribute(152, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(153, "暂无插件信息")));
					builder.CloseComponent();
					builder.OpenComponent<AntDesign.Text>(155);
					builder.AddComponentParameter(156, "Type", TextElementType.Secondary);
					builder.AddComponentParameter(157, "Style", "font-size: 12px;");
					builder.AddAttribute(158, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(159, "请点击右上角的「从云端拉取」按钮获取插件市场信息")));
					builder.CloseComponent();
					builder.CloseElement();
				}
				else
				{
					builder.OpenComponent<Empty>(160);
					builder.AddComponentParameter(161, "Description", (OneOf<string, bool?>)"未找到匹配的插件");
					builder.CloseComponent();
				}
			}
			else
			{
				builder.OpenElement(162, "div");
				builder.AddAttribute(163, "id", "pluginMarketGrid");
				builder.AddAttribute(164, "style", "display: grid; grid-template-columns: repeat(auto-fill, minmax(220px, 1fr)); gap: 12px; padding: 4px; justify-content: center; align-content: center; width: 100%;");
				foreach (var plugin in pagedPlugins)
				{
					builder.OpenComponent<PluginCardUI>(165);
					builder.AddComponentParameter(166, "PluginPackage", plugin);
					// Checks the cart by Id for each card on every render, which is linear in the
					// cart size per card.
					builder.AddComponentParameter(167, "IsInCart", cartItems.Any(p => p.Id == plugin.Id));
					builder.AddComponentParameter(168, "OnClick", EventCallback.Factory.Create<PluginPackage>(this, () => OnShowDetail(plugin)));
					// Adds the plugin to the cart or removes it, as the card reports. The handler
					// captures this card's plugin.
					builder.AddComponentParameter(169, "OnToggleCart", EventCallback.Factory.Create<bool>(this, (bool val) => ToggleCart(plugin, val)));
					builder.CloseComponent();
				}
				builder.CloseElement();
			}
			builder.CloseElement();

			// 分页器
			if (!isFetching && filteredPlugins.Length > 0 && TotalPages > 1)
			{
				builder.OpenElement(170, "div");
				builder.AddAttribute(171, "style", "flex-shrink: 0; display: flex; justify-content: center; padding: 12px; border-top: 1px solid #f0f0f0; background: #fff;");
				builder.OpenComponent<Pagination>(172);
				builder.AddComponentParameter(173, "Current", currentPage);
				builder.AddComponentParameter(174, "Total", filteredPlugins.Length);
				builder.AddComponentParameter(175, "PageSize", pageSize);
				builder.AddComponentParameter(176, "OnChange", EventCallback.Factory.Create<PaginationEventArgs>(this, ChangePageIndex));
				builder.AddComponentParameter(177, "ShowSizeChanger", false);
				builder.CloseComponent();
				builder.CloseElement();
			}
			builder.CloseElement();
			builder.CloseElement();

			// 插件详情弹窗
			builder.OpenComponent<Modal>(179);
			builder.AddComponentParameter(180, "Title", inspectingPlugin?.Name ?? "");
			// Opening and closing the modal only means setting or clearing inspectingPlugin.
			// Cancel and the detail view's back button both clear it.
			builder.AddComponentParameter(181, "Visible", inspectingPlugin != null);
			builder.AddComponentParameter(182, "OnCancel", EventCallback.Factory.Create<MouseEventArgs>(this, () => inspectingPlugin = null));
			builder.AddComponentParameter(183, "Footer", null);
			builder.AddComponentParameter(184, "Width", (OneOf<string, double>)640d);
			builder.AddComponentParameter(185, "Centered", true);
			builder.AddComponentParameter(186, "Style", "top: 40px;");
			builder.AddAttribute(187, "ChildContent", (RenderFragment)(modal =>
			{
				if (inspectingPlugin != null)
				{
					modal.OpenComponent<PluginDetailView>(188);
					modal.AddComponentParameter(189, "PluginPackage", inspectingPlugin);
					// Is evaluated on each render, so adding to the cart from the detail view
					// updates both this flag and the matching card.
					modal.AddComponentParameter(190, "IsInCart", cartItems.Any(p => p.Id == inspectingPlugin?.Id));
					modal.AddComponentParameter(191, "OnToggleCart", EventCallback.Factory.Create<bool>(this, (bool val) => ToggleCart(inspectingPlugin, val)));
					modal.AddComponentParameter(192, "OnBack", EventCallback.Factory.Create(this, () => inspectingPlugin = null));
					modal.CloseComponent();
				}
			}));
			builder.CloseComponent();

			// 购物车弹窗
			builder.OpenComponent<Modal>(194);
			builder.AddComponentParameter(195, "Title", $"购物车 ({cartItems.Count})");
			builder.AddComponentParameter(196, "Visible", showCartModal);
			builder.AddComponentParameter(197, "OnCancel", EventCallback.Factory.Create<MouseEventArgs>(this, () => showCartModal = false));
			builder.AddComponentParameter(198, "Footer", null);
			builder.AddComponentParameter(199, "Width", (OneOf<string, double>)480d);
			builder.AddComponentParameter(200, "Centered", true);
			builder.AddAttribute(201, "ChildContent", (RenderFragment)(modal =>
			{
				modal.OpenComponent<PluginCartView>(202);
				modal.AddComponentParameter(203, "OnOperationComplete", EventCallback.Factory.Create(this, () => showCartModal = false));
				// Hands over the component's own list object. The cart view may change it, or send
				// back a new list through CartItemsChanged, which then replaces cartItems.
				modal.AddComponentParameter(204, "CartItems", cartItems);
				modal.AddComponentParameter(205, "CartItemsChanged", EventCallback.Factory.Create<List<PluginPackage>>(this, (List<PluginPackage> value) => cartItems = value));
				modal.CloseComponent();
			}));
			builder.CloseComponent();

			// Defines the bounce animation for the notice button, plus the classes that stop it on
			// hover and when notice-paused is applied.
			builder.AddMarkupContent(207, @"<style>@keyframes upgrade-bounce {
        0%, 100% {
            transform: rotate(0deg) scale(1);
        }
        20% {
            transform: rotate(-15deg) scale(1.25);
        }
        40% {
            transform: rotate(12deg) scale(1.15);
        }
        60% {
            transform: rotate(-10deg) scale(1.2);
        }
        80% {
            transform: rotate(8deg) scale(1.1);
        }
    }

    .notice-btn {
        color: #fa8c16 !important;
        animation: upgrade-bounce 1s ease-in-out infinite;
        transform-origin: center bottom;
    }

    .notice-btn:hover {
        animation: none;
        transform: scale(1.1);
    }

    .notice-paused {
        animation: none !important;
    }
</style>
");

			// 使用须知弹窗
			builder.OpenComponent<Modal>(208);
			builder.AddComponentParameter(209, "Title", "使用须知");
			builder.AddComponentParameter(210, "Visible", showNoticeModal);
			builder.AddComponentParameter(211, "OnCancel", EventCallback.Factory.Create<MouseEventArgs>(this, () => showNoticeModal = false));
			builder.AddComponentParameter(212, "Footer", null);
			builder.AddComponentParameter(213, "Width", (OneOf<string, double>)560d);
			builder.AddComponentParameter(214, "Centered", true);
			builder.AddAttribute(215, "ChildContent", (RenderFragment)(modal =>
			{
				modal.OpenElement(216, "div");
				modal.AddAttribute(217, "style", "height: 420px; overflow-y: auto; line-height: 1.9; font-size: 14px;");
				modal.OpenComponent<Alert>(218);
				modal.AddComponentParameter(219, "Message", "插件极其危险");
				modal.AddComponentParameter(220, "Description", "任何人都可以开发插件，因此要小心存在不法分子的情况。优先选择熟知，来源可信，结构干净的插件。同时，使用前一定要先让 AI 分析其源码，然后再谨慎使用。如果遇到有问题的插件，请及时在 Github 页或用其他途径向官方反馈。");
				modal.AddComponentParameter(221, "Type", AlertType.Warning);
				modal.AddComponentParameter(222, "ShowIcon", true);
				modal.AddComponentParameter(223, "Style", "margin-bottom: 16px;");
				modal.CloseComponent();
				modal.OpenComponent<Divider>(225);
				modal.AddComponentParameter(226, "Style", "margin: 16px 0;");
				modal.CloseComponent();
				modal.AddMarkupContent(228, @"<div style=""padding: 4px 0;""><div style=""font-weight: 600; font-size: 15px; margin-bottom: 8px;"">自己开发和贡献插件</div>
            <div style=""color: rgba(0,0,0,0.65);"">
                如果想自己开发和贡献插件，请参考：
                <br>
                <a href=""https://docs.example/Belvirex#-%E6%8F%92%E4%BB%B6%E5%BC%80%E5%8F%91-plugin-development"" target=""_blank"" style=""color: #1890ff; word-break: break-all;"">
                    https://docs.example/Belvirex#-插件开发-plugin-development
                </a></div></div>
        ");
				modal.OpenComponent<Divider>(229);
				modal.AddComponentParameter(230, "Style", "margin: 16px 0;");
				modal.CloseComponent();
				modal.OpenComponent<Checkbox>(232);
				// OnChange saves the setting to storage, while ValueChanged updates the field that
				// drives the notice-paused class on the button.
				modal.AddComponentParameter(233, "OnChange", EventCallback.Factory.Create<bool>(this, OnHideNoticeAnimationChanged));
				modal.AddComponentParameter(234, "Style", "color: rgba(0,0,0,0.65);");
				modal.AddComponentParameter(235, "Value", hideNoticeAnimation);
				modal.AddComponentParameter(236, "ValueChanged", EventCallback.Factory.Create<bool>(this, (bool value) => hideNoticeAnimation = value));
				modal.AddComponentParameter(237, "ValueExpression", (Expression<Func<bool>>)(() => hideNoticeAnimation));
				modal.AddAttribute(238, "ChildContent", (RenderFragment)(checkbox => checkbox.AddMarkupContent(239, "我已知晓，不再提醒")));
				modal.CloseComponent();
				modal.CloseElement();

				modal.OpenElement(241, "div");
				modal.AddAttribute(242, "style", "display: flex; justify-content: flex-end; padding-top: 12px; border-top: 1px solid #f0f0f0;");
				modal.OpenComponent<Button>(243);
				modal.AddComponentParameter(244, "Type", ButtonType.Primary);
				modal.AddComponentParameter(245, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => showNoticeModal = false));
				modal.AddAttribute(246, "ChildContent", (RenderFragment)(button => button.AddMarkupContent(247, "我知道了")));
				modal.CloseComponent();
				modal.CloseElement();
			}));
			builder.CloseComponent();

			// 异常弹窗
			builder.OpenComponent<ErrorWindowUI>(249);
			// The error window reads operException and clears it through ValueChanged, so each new
			// failure opens it again.
			builder.AddComponentParameter(250, "Value", operException);
			builder.AddComponentParameter(251, "ValueChanged", EventCallback.Factory.Create<Exception>(this, (Exception value) => operException = value));
			builder.CloseComponent();
		}

		// ==================== 初始化 ====================

		protected override void OnInitialized()
		{
			// Reads the saved animation preference, falling back to a fresh default object. The
			// null check that follows keeps the flag false if storage still returns nothing.
			var settings = StorageSystem.GetObject<NoticeAnimationConfig>("Settings/PluginNoticeConfig", new NoticeAnimationConfig());
			hideNoticeAnimation = settings?.HideNoticeAnimation ?? false;
			// Builds the first list from plugin data already held in memory before the page
			// renders. The subscription that follows then keeps the list in step with later syncs.
			UpdatePluginOptions();
			PluginSystem.PluginSynced += OnPluginSynced;
		}

		public async ValueTask DisposeAsync()
		{
			// Unsubscribes first so that a sync arriving during disposal cannot schedule another
			// render. The observer is then stopped before the .NET reference it calls is disposed.
			PluginSystem.PluginSynced -= OnPluginSynced;
			await JsRuntime.InvokeVoidAsync("unwatchPluginMarketResize");
			dotnetRef?.Dispose();
		}

		/// <summary>
		/// Can be raised from outside the render flow. PagePlugins therefore renders through
		/// InvokeAsync instead of calling StateHasChanged directly.
		/// </summary>
		private void OnPluginSynced() => UpdatePluginOptions();

		/// <summary>
		/// Rebuilds allPlugins, the tag list and the author suggestions from the plugin system,
		/// drops tag selections that no longer exist, and then filters again from page one.
		/// </summary>
		private void UpdatePluginOptions()
		{
			// Keeps only plugins that have at least one release. This also makes Releases.Max
			// safe, because Max would throw on an empty set. Newest release date comes first.
			var plugins = PluginSystem.GetAllOnlinePlugins().Values
				.Where(package => package.Releases is { Count: > 0 })
				.OrderByDescending(plugin => plugin.Releases.Max(pair => pair.Value.Date));

			// In installed mode only catalogue entries whose Id is a key among the local plugins
			// remain. A local plugin that is missing from the online catalogue is therefore not
			// shown.
			if (viewMode == "installed")
			{
				var installed = PluginSystem.GetAllLocalPlugins();
				allPlugins = plugins.Where(p => installed.ContainsKey(p.Id)).ToArray();
			}
			else
				allPlugins = plugins.ToArray();

			// Groups tags ignoring case and orders them by how often they occur, keeping the first
			// spelling seen. For example, tags "UI", "ui" and "Tool" give ["UI", "Tool"], because
			// "UI" occurs twice.
			allTags = allPlugins.Where(p => p.Tags != null)
				.SelectMany(p => p.Tags!)
				.GroupBy(t => t, StringComparer.OrdinalIgnoreCase)
				.OrderByDescending(g => g.Count())
				.Select(g => g.Key)
				.ToArray();

			// Builds author suggestions the same way as tags: empty authors are skipped, names are
			// grouped ignoring case, and the most frequent come first.
			authorOptions = allPlugins
				.Select(p => p.Author)
				.Where(author => !string.IsNullOrEmpty(author))
				.GroupBy(author => author, StringComparer.OrdinalIgnoreCase)
				.OrderByDescending(g => g.Count())
				.Select(g => g.Key)
				.ToArray();

			// Removes selections whose tag disappeared, such as after switching to installed mode.
			// Otherwise a hidden required tag would filter out every plugin. ToList copies the
			// keys before any are removed.
			foreach (var key in selectedTags.Keys.Where(k => !allTags.Contains(k, StringComparer.OrdinalIgnoreCase)).ToList())
				selectedTags.Remove(key);

			FilterPlugins(resetPage: true);
		}

		/// <summary>
		/// Applies the text, author and tag filters lazily in sequence and then turns the result
		/// into an array once. Every caller in this file passes true, so the view goes back to page
		/// one after each filter change.
		/// </summary>
		private void FilterPlugins(bool resetPage = true)
		{
			IEnumerable<PluginPackage> filtered = allPlugins;

			// Matches searchText as a case-insensitive substring of the name, Id or description. A
			// blank or whitespace-only search skips this filter.
			if (!string.IsNullOrWhiteSpace(searchText))
				filtered = filtered.Where(p =>
					p.Name.Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
					p.Id.Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
					p.Description.Contains(searchText, StringComparison.OrdinalIgnoreCase));

			if (!string.IsNullOrWhiteSpace(authorSearchText))
				filtered = filtered.Where(p =>
					p.Author.Contains(authorSearchText, StringComparison.OrdinalIgnoreCase));

			if (selectedTags.Any())
			{
				var includeTags = selectedTags.Where(kv => kv.Value).Select(kv => kv.Key).ToList();
				var excludeTags = selectedTags.Where(kv => !kv.Value).Select(kv => kv.Key).ToList();

				// Required tags must all be present on a plugin. A plugin with no tags fails this
				// check whenever any tag is required.
				if (includeTags.Any())
					filtered = filtered.Where(p =>
						p.Tags != null && includeTags.All(t => p.Tags.Contains(t, StringComparer.OrdinalIgnoreCase)));

				// A plugin is dropped if it has any excluded tag. A plugin with no tags always
				// passes this check.
				if (excludeTags.Any())
					filtered = filtered.Where(p =>
						p.Tags == null || !excludeTags.Any(t => p.Tags.Contains(t, StringComparer.OrdinalIgnoreCase)));
			}

			filteredPlugins = filtered.ToArray();
			if (resetPage) currentPage = 1;
			PagePlugins();
		}

		/// <summary>
		/// Takes one page from filteredPlugins. For example, page 3 with a page size of 12 skips 24
		/// items and takes up to 12, and a page past the end gives an empty array.
		/// </summary>
		private void PagePlugins()
		{
			pagedPlugins = filteredPlugins
				.Skip((currentPage - 1) * pageSize)
				.Take(pageSize)
				.ToArray();
			// Queues the render through InvokeAsync without awaiting it. This keeps the method
			// usable from the synced event as well as from UI handlers.
			_ = InvokeAsync(StateHasChanged);
		}

		// ==================== 响应式处理（基于容器大小） ====================

		protected override async Task OnAfterRenderAsync(bool firstRender)
		{
			// The script helpers and the observer are set up only once, after the first render,
			// when the container element exists in the page.
			if (!firstRender) return;

			// Defines global functions through eval. The watcher first removes any earlier
			// observer so only one stays active. It then debounces resize events by 100
			// milliseconds and sends the rounded size of the container to OnContainerResized.
			await JsRuntime.InvokeVoidAsync("eval", @"
window.getPluginMarketDimensions = () => {
    const container = document.getElementById('pluginMarketContainer');
    if (!container) return { width: 0, height: 0 };
    return { width: container.clientWidth, height: container.clientHeight };
};
window._pluginMarketResizeObserver = null;
window.watchPluginMarketResize = (dotnetRef) => {
    window.unwatchPluginMarketResize();
    const container = document.getElementById('pluginMarketContainer');
    if (!container) return;
    let debounceTimer = null;
    window._pluginMarketResizeObserver = new ResizeObserver((entries) => {
        if (debounceTimer) clearTimeout(debounceTimer);
        debounceTimer = setTimeout(() => {
            const entry = entries[0];
            if (entry) {
                const { width, height } = entry.contentRect;
                dotnetRef.invokeMethodAsync('OnContainerResized', Math.round(width), Math.round(height));
            }
        }, 100);
    });
    window._pluginMarketResizeObserver.observe(container);
};
window.unwatchPluginMarketResize = () => {
    if (window._pluginMarketResizeObserver) {
        window._pluginMarketResizeObserver.disconnect();
        window._pluginMarketResizeObserver = null;
    }
};
");
			dotnetRef = DotNetObjectReference.Create(this);
			await JsRuntime.InvokeVoidAsync("watchPluginMarketResize", dotnetRef);

			// Reads the current size directly so the first page size is applied without waiting
			// for a debounced observer callback. A zero size, as when the element is missing, is
			// ignored.
			var dimensions = await JsRuntime.InvokeAsync<Dimensions>("getPluginMarketDimensions");
			if (dimensions is { Width: > 0, Height: > 0 })
				ApplyPageSize(dimensions.Width, dimensions.Height);
		}

		/// <summary>
		/// Is called from script through dotnetRef. A zero width or height, as when the tab is
		/// hidden, leaves the page size unchanged.
		/// </summary>
		[JSInvokable]
		public void OnContainerResized(int width, int height)
		{
			if (width > 0 && height > 0)
				ApplyPageSize(width, height);
		}

		/// <summary>
		/// Turns the container size into a card count and applies it only when it changes. If the
		/// current page would then be past the end, it moves to the last page.
		/// </summary>
		private void ApplyPageSize(int containerWidth, int containerHeight)
		{
			// 假设每个卡片宽度约 220px，间距 12px，计算每行可容纳列数
			// 高度约 100px + 间距 12px（估算每行高度）
			int CalculatePageSize(int cw, int ch)
			{
				// 容器左右 padding 各 12px
				int usableWidth = cw - 24;
				// 假设卡片最小宽度 220，间距 12
				int columns = Math.Max(1, (usableWidth + 12) / (220 + 12));
				// 假设卡片高度 100，间距 12
				int rows = Math.Max(1, (ch - 24 + 12) / (100 + 12));
				// For a 1000 by 600 container: columns are (976 + 12) / 232 = 4 and rows are (600
				// - 24 + 12) / 112 = 5, so the page holds 20 cards. Both values are at least 1, so
				// a tiny container still shows one card.
				return columns * rows;
			}

			int newPageSize = CalculatePageSize(containerWidth, containerHeight);
			if (newPageSize != pageSize && newPageSize > 0)
			{
				pageSize = newPageSize;
				// For example, 30 filtered plugins at a page size of 20 give 2 pages, so a current
				// page of 3 moves to 2. When nothing matches, newTotalPages is 0 and the page is
				// left as it is.
				int newTotalPages = (int)Math.Ceiling((double)filteredPlugins.Length / pageSize);
				if (currentPage > newTotalPages && newTotalPages > 0)
					currentPage = newTotalPages;
				PagePlugins();
				// Renders at once in addition to the render PagePlugins queues, because this
				// method also runs inside a script callback.
				StateHasChanged();
			}
		}

		/// <summary>
		/// 从云端刷新插件信息（异步触发）
		/// </summary>
		private async Task FetchOnlinePlugin()
		{
			// The first render shows the spinner and disables the reload button before the awaited
			// sync starts.
			isFetching = true;
			StateHasChanged();
			try
			{
				// The local environment sync runs only after the online sync finishes, and is
				// skipped if the online sync throws.
				await PluginSystem.SyncOnlinePluginPackages();
                await PluginSystem.SyncLocalPluginEnvironment();
			}
			catch (Exception e)
			{
				// A failure is stored for the error window instead of being rethrown. The flag
				// reset below still runs, so the spinner always goes away.
				operException = e;
				StateHasChanged();
			}

			isFetching = false;
			StateHasChanged();
		}

		/// <summary>
		/// 查看插件缓存目录
		/// </summary>
		private void OpenPluginFolder()
		{
			// With shell execution, the operating system opens the cache directory path in its
			// default handler. The returned process handle is disposed at once because nothing
			// else uses it.
			var psi = new ProcessStartInfo
			{
				FileName = PluginSystem.PluginMarket.PluginPackagesCacheDirectory,
				UseShellExecute = true,
			};
			Process.Start(psi)?.Dispose();
		}

		private void ChangeViewMode(string value)
		{
			viewMode = value;
			// Switching mode rebuilds allPlugins, so tag selections that do not exist in the new
			// set are pruned as well.
			UpdatePluginOptions();
		}

		private void ChangePageIndex(PaginationEventArgs args)
		{
			// Takes the page number from the pager and re-slices without filtering again.
			currentPage = args.Page;
			PagePlugins();
		}

		private void OnHideNoticeAnimationChanged(bool checkedValue)
		{
			// Loads the stored settings object, or a new one, changes only the animation flag and
			// writes the object back under the same key read in OnInitialized.
			var existing = StorageSystem.GetObject<NoticeAnimationConfig>("Settings/PluginNoticeConfig", new NoticeAnimationConfig())
			               ?? new NoticeAnimationConfig();
			existing.HideNoticeAnimation = hideNoticeAnimation;
			StorageSystem.SetObject("Settings/PluginNoticeConfig", existing);
			StateHasChanged();
		}

		/// <summary>
		/// Adding does nothing if a plugin with the same Id is already in the cart. Removing drops
		/// every entry with that Id.
		/// </summary>
		private void ToggleCart(PluginPackage plugin, bool addToCart)
		{
			if (addToCart)
			{
				if (cartItems.All(p => p.Id != plugin.Id))
					cartItems.Add(plugin);
			}
			else
				cartItems.RemoveAll(p => p.Id == plugin.Id);

			StateHasChanged();
		}

		private void OnShowDetail(PluginPackage pluginPackage)
		{
			inspectingPlugin = pluginPackage;
		}

		/// <summary>
		/// An ignored tag returns an empty colour so the default look applies. An included tag
		/// takes a colour from the pool chosen by its hash, and an excluded tag is red.
		/// </summary>
		private string GetTagColor(string tag)
		{
			if (!selectedTags.TryGetValue(tag, out var included)) return "";
			return included ? tagColorPool[Math.Abs(tag.GetHashCode()) % tagColorPool.Length] : "#ff4d4f";
		}

		/// <summary>
		/// The dashed border marks ignored tags, and a line through the text marks excluded ones.
		/// </summary>
		private string GetTagStyle(string tag)
		{
			if (!selectedTags.TryGetValue(tag, out var included))
				return "cursor: pointer; border: 1px dashed #d9d9d9; background: #fafafa;";
			return included
				? "cursor: pointer;"
				: "cursor: pointer; text-decoration: line-through;";
		}

		/// <summary>
		/// Only excluded tags get the cross prefix, so exclusion is visible without relying on
		/// colour alone.
		/// </summary>
		private string GetTagPrefix(string tag)
		{
			return selectedTags.TryGetValue(tag, out var included) && !included ? "✕ " : "";
		}

		/// <summary>
		/// Cycles a tag through its three states: absent becomes true (required), true becomes
		/// false (excluded), and false removes the key. It then filters again from page one.
		/// </summary>
		private void ToggleTag(string tag)
		{
			if (!selectedTags.TryGetValue(tag, out var included))
				selectedTags[tag] = true;
			else
			{
				if (included)
					selectedTags[tag] = false;
				else
					selectedTags.Remove(tag);
			}

			FilterPlugins(true);
		}

		/// <summary>
		/// Receives the object returned by getPluginMarketDimensions. Blazor's JSON settings match
		/// the camel-case width and height fields to these properties.
		/// </summary>
		private sealed class Dimensions
		{
			public int Width { get; init; }
			public int Height { get; init; }
		}

		/// <summary>
		/// The stored shape under "Settings/PluginNoticeConfig". Its one flag records that the user
		/// checked the box to stop the notice button from animating.
		/// </summary>
		private sealed class NoticeAnimationConfig
		{
			public bool HideNoticeAnimation { get; set; } = false;
		}
	}
}
