/*
 * Renders the detail page for one plug-in package. The top is a header card with the name, status
 * tags, id, author, labels, description, source link and a cart button. Below it is a timeline of
 * releases, each with a button to switch to it. OnParametersSet copies the install state and
 * latest version from PluginSystem into private fields, and the render methods read those fields.
 * Cart changes go out through OnToggleCart, while version switches call
 * PluginSystem.InstallPlugins directly and send any exception to the ErrorWindowUI at the top of
 * the tree.
 */
namespace Belvirex.Components.Shared.Plugins;
using AntDesign;
using Belvirex.Components.Shared.Common;
using Belvirex.Framework;
using Belvirex.Foundation;
using Belvirex.PluginContext;
using Belvirex.PluginMarket;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using OneOf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

public class PluginDetailView : ComponentBase
{
    /// <summary>
    /// Gets or sets the plug-in package shown
    /// </summary>
    [Parameter]
    public PluginPackage PluginPackage { get; set; }
    /// <summary>
    /// 是否在购物车中
    /// </summary>
    [Parameter]
    public bool IsInCart { get; set; }

    /// <summary>
    /// 购物车状态变更回调
    /// </summary>
    [Parameter]
    public EventCallback<bool> OnToggleCart { get; set; }

    /// <summary>
    /// 返回回调
    /// </summary>
    [Parameter]
    public EventCallback OnBack { get; set; }

    /// <summary>
    /// Used only for the success notice after a version switch.
    /// </summary>
    [Inject]
    private INotificationService NotificationService { get; set; }

    /// <summary>
    /// Supplies install state, version and compatibility checks, and performs the install itself.
    /// </summary>
    [Inject]
    private PluginSystem PluginSystem { get; set; }

    /// <summary>
    /// Filled by OnParametersSet; the render code reads these fields instead of querying
    /// PluginSystem during each render.
    /// </summary>
    private bool isInstalled;
    private bool hasUpdate;
    /// <summary>
    /// Copy of IsInCart taken when parameters are set; ToggleCart negates this value, and it
    /// changes only when the parent passes a new IsInCart.
    /// </summary>
    private bool isInCart;
    /// <summary>
    /// True while InstallVersion awaits the install; every switch button reads this one field for
    /// its Loading state, so all of them spin together.
    /// </summary>
    private bool isOperating;
    private string installedVersion;
    private string latestVersion;
    /// <summary>
    /// Set only by InstallVersion's catch block, and written back through ErrorWindowUI's
    /// ValueChanged callback.
    /// </summary>
    private Exception? operException;

    /// <summary>
    /// Sequence numbers are literal constants tied to each call site so that Blazor's diff can
    /// match frames between renders; computing or reusing them would break that matching.
    /// RenderSummary fills the 11–46 range that is skipped between the frames here.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Placed before the layout so that an install error shows whatever the page content is;
        // ValueChanged writes the value the window reports back into operException, which keeps
        // the two in step.
        builder.OpenComponent<ErrorWindowUI>(0);
        builder.AddComponentParameter(1, "Value", operException);
        builder.AddComponentParameter(2, "ValueChanged",
            EventCallback.Factory.Create<Exception>(this, value => operException = value));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");

        // Column flex at full height: the header keeps its size (flex-shrink 0), and the release
        // list below takes the remaining space and scrolls on its own.
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "style", "display: flex; flex-direction: column; height: 100%;");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "style", "flex-shrink: 0; background: #fafafa; padding: 24px; border-radius: 8px; border: 1px solid #f0f0f0;");

        builder.OpenComponent<Flex>(8);
        builder.AddComponentParameter(9, "Align", (OneOf<FlexAlign, string>)FlexAlign.Start);
        builder.AddAttribute(10, "ChildContent", (RenderFragment)RenderSummary);
        builder.CloseComponent();
        builder.AddMarkupContent(47, "\r\n\r\n");

        builder.OpenComponent<Paragraph>(48);
        builder.AddComponentParameter(49, "Style", "margin-top: 16px; color: rgba(0,0,0,0.65);");
        builder.AddAttribute(50, "ChildContent", (RenderFragment)(b => b.AddContent(51, PluginPackage.Description)));
        builder.CloseComponent();

        // The source link appears only when Source is non-empty, and it opens in a new tab.
        if (!string.IsNullOrEmpty(PluginPackage.Source))
        {
            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "style", "margin-top: 8px;");
            builder.OpenComponent<Text>(54);
            builder.AddComponentParameter(55, "Type", TextElementType.Secondary);
            builder.AddComponentParameter(56, "Style", "font-size: 13px;");
            builder.AddAttribute(57, "ChildContent", (RenderFragment)(b =>
            {
                b.OpenComponent<Icon>(58);
                b.AddComponentParameter(59, "Type", IconType.Outline.Link);
                b.CloseComponent();
                b.AddMarkupContent(60, "\r\n");
                b.OpenElement(61, "a");
                b.AddAttribute(62, "href", PluginPackage.Source);
                b.AddAttribute(63, "target", "_blank");
                b.AddAttribute(64, "style", "color: #1890ff;");
                b.AddContent(65, PluginPackage.Source);
                b.CloseElement();
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenComponent<Flex>(66);
        builder.AddComponentParameter(67, "Gap", (OneOf<FlexGap, string>)"12");
        builder.AddComponentParameter(68, "Style", "margin-top: 16px;");
        builder.AddAttribute(69, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<Button>(70);
            // The button style follows the IsInCart parameter while the label follows the isInCart
            // copy; the two agree after OnParametersSet.
            b.AddComponentParameter(71, "Type", IsInCart ? ButtonType.Primary : ButtonType.Default);
            b.AddComponentParameter(72, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleCart));
            b.AddAttribute(73, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<Icon>(74);
                content.AddComponentParameter(75, "Type", "shopping-cart");
                content.AddComponentParameter(76, "Theme", IconThemeType.Fill);
                content.CloseComponent();
                content.AddMarkupContent(77, "\r\n");
                content.AddContent(78, isInCart ? "移出购物车" : "加入购物车");
            }));
            b.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(79, "\r\n\r\n");

        builder.OpenElement(80, "div");
        builder.AddAttribute(81, "style", "flex: 1; overflow-y: auto; padding: 16px 0;");
        builder.OpenComponent<Title>(82);
        builder.AddComponentParameter(83, "Level", 4);
        builder.AddAttribute(84, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(85, "版本历史")));
        builder.CloseComponent();
        builder.AddMarkupContent(86, "\r\n");
        // RenderReleases supplies one TimelineItem per release as the timeline's content.
        builder.OpenComponent<Timeline>(87);
        builder.AddAttribute(88, "ChildContent", (RenderFragment)RenderReleases);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Builds the header's left column: the name with its status tags, the package id, then the
    /// author and the label row when each is present.
    /// </summary>
    private void RenderSummary(RenderTreeBuilder builder)
    {
        builder.OpenElement(11, "div");

        builder.OpenComponent<Flex>(12);
        builder.AddComponentParameter(13, "Align", (OneOf<FlexAlign, string>)FlexAlign.Center);
        builder.AddComponentParameter(14, "Gap", (OneOf<FlexGap, string>)"12");
        builder.AddAttribute(15, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<Title>(16);
            b.AddComponentParameter(17, "Level", 3);
            b.AddComponentParameter(18, "Style", "margin: 0;");
            b.AddAttribute(19, "ChildContent", (RenderFragment)(name => name.AddContent(20, PluginPackage.Name)));
            b.CloseComponent();
            // hasUpdate already requires isInstalled, so the orange tag never appears without the
            // green one.
            if (isInstalled)
            {
                b.OpenComponent<Tag>(21);
                b.AddComponentParameter(22, "Color", (OneOf<TagColor, string>)"green");
                b.AddAttribute(23, "ChildContent", (RenderFragment)(tag => tag.AddMarkupContent(24, "已安装")));
                b.CloseComponent();
            }
            if (hasUpdate)
            {
                b.OpenComponent<Tag>(25);
                b.AddComponentParameter(26, "Color", (OneOf<TagColor, string>)"orange");
                b.AddAttribute(27, "ChildContent", (RenderFragment)(tag => tag.AddMarkupContent(28, "可升级")));
                b.CloseComponent();
            }
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(29, "\r\n");

        builder.OpenComponent<Text>(30);
        builder.AddComponentParameter(31, "Type", TextElementType.Secondary);
        builder.AddComponentParameter(32, "Style", "margin-top: 4px; display: block;");
        builder.AddAttribute(33, "ChildContent", (RenderFragment)(b => b.AddContent(34, PluginPackage.Id)));
        builder.CloseComponent();

        if (!string.IsNullOrEmpty(PluginPackage.Author))
        {
            builder.OpenElement(35, "span");
            builder.AddAttribute(36, "style", "margin-top: 2px; display: block; color: rgba(0,0,0,0.45); font-size: 14px;");
            builder.AddMarkupContent(37, "作者: ");
            builder.AddContent(38, PluginPackage.Author);
            builder.CloseElement();
        }

        // Null or empty Tags skip the whole Flex, so no empty row with its top margin is drawn.
        if (PluginPackage.Tags != null && PluginPackage.Tags.Count > 0)
        {
            builder.OpenComponent<Flex>(39);
            builder.AddComponentParameter(40, "Align", (OneOf<FlexAlign, string>)FlexAlign.Center);
            builder.AddComponentParameter(41, "Gap", (OneOf<FlexGap, string>)"6");
            builder.AddComponentParameter(42, "Style", "margin-top: 8px; flex-wrap: wrap;");
            builder.AddAttribute(43, "ChildContent", (RenderFragment)(b =>
            {
                // Every tag reuses sequence 44, and Blazor matches repeated frames by position, so
                // reordering Tags re-renders items rather than moving them.
                foreach (var tag in PluginPackage.Tags)
                {
                    b.OpenComponent<Tag>(44);
                    b.AddAttribute(45, "ChildContent", (RenderFragment)(content => content.AddContent(46, tag)));
                    b.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Missing Releases leaves the timeline empty. Otherwise releases are ordered newest first with
    /// DependencyResolver.CompareVersions rather than by plain string comparison, which in
    /// descending order would put "1.9" above "1.10".
    /// </summary>
    private void RenderReleases(RenderTreeBuilder builder)
    {
        if (PluginPackage.Releases == null)
            return;

        var releases = PluginPackage.Releases
            .OrderByDescending(r => r.Key, Comparer<string>.Create(DependencyResolver.CompareVersions));
        foreach (var release in releases)
        {
            // Computed outside the fragment lambda so that the flag is fixed per release;
            // RenderRelease uses this one value for the dimming, the tooltip and the red tag.
            var isCompatible = PluginSystem.IsClientCompatible(release.Key);
            builder.OpenComponent<TimelineItem>(89);
            // The release whose key exactly matches latestVersion gets a blue dot; every other
            // release gets gray.
            builder.AddComponentParameter(90, "Color",
                (OneOf<TimelineDotColor, string>)(release.Key == latestVersion ? "blue" : "gray"));
            builder.AddAttribute(91, "ChildContent", (RenderFragment)(b => RenderRelease(b, release, isCompatible)));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Renders one timeline entry: the version label with its tooltip and status tags, the date, an
    /// optional note, an optional file link and a switch button.
    /// </summary>
    private void RenderRelease(RenderTreeBuilder builder, KeyValuePair<string, PluginRelease> release, bool isCompatible)
    {
        // Empty for compatible releases; for incompatible ones, the 0.4 opacity is appended to the
        // label, note and file styles.
        var dimStyle = isCompatible ? "" : "opacity: 0.4;";

        builder.OpenElement(92, "div");
        builder.AddAttribute(93, "style", "display: flex; align-items: center; gap: 8px;");

        builder.OpenComponent<Tooltip>(94);
        // An empty title for compatible releases means the explanation text is given only when
        // isCompatible is false.
        builder.AddComponentParameter(95, "Title", isCompatible ? "" : "版本不兼容：插件大版本号高于当前客户端版本");
        builder.AddAttribute(96, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<Text>(97);
            b.AddComponentParameter(98, "Strong", true);
            b.AddComponentParameter(99, "Style", dimStyle);
            b.AddAttribute(100, "ChildContent", (RenderFragment)(key => key.AddContent(101, release.Key)));
            b.CloseComponent();
        }));
        builder.CloseComponent();

        // Requires both an install and a matching key, so the current-version tag never shows
        // while the plug-in is not installed.
        if (isInstalled && release.Key == installedVersion)
        {
            builder.OpenComponent<Tag>(102);
            builder.AddComponentParameter(103, "Color", (OneOf<TagColor, string>)"green");
            builder.AddAttribute(104, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(105, "当前版本")));
            builder.CloseComponent();
        }
        if (release.Key == latestVersion)
        {
            builder.OpenComponent<Tag>(106);
            builder.AddComponentParameter(107, "Color", (OneOf<TagColor, string>)"blue");
            builder.AddAttribute(108, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(109, "最新")));
            builder.CloseComponent();
        }
        if (!isCompatible)
        {
            builder.OpenComponent<Tag>(110);
            builder.AddComponentParameter(111, "Color", (OneOf<TagColor, string>)"red");
            builder.AddAttribute(112, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(113, "不兼容")));
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.AddMarkupContent(114, "\r\n");

        builder.OpenComponent<Text>(115);
        builder.AddComponentParameter(116, "Type", TextElementType.Secondary);
        builder.AddComponentParameter(117, "Style", "font-size: 12px;");
        builder.AddAttribute(118, "ChildContent", (RenderFragment)(b => b.AddContent(119, release.Value.Date)));
        builder.CloseComponent();

        // pre-wrap keeps the line breaks and spacing of the release note.
        if (!string.IsNullOrEmpty(release.Value.Note))
        {
            builder.OpenElement(120, "div");
            builder.AddAttribute(121, "style", "margin-top: 4px; white-space: pre-wrap; " + dimStyle);
            builder.AddContent(122, release.Value.Note);
            builder.CloseElement();
        }

        if (!string.IsNullOrEmpty(release.Value.File))
        {
            builder.OpenElement(123, "div");
            builder.AddAttribute(124, "style", "margin-top: 4px; word-break: break-all; " + dimStyle);
            builder.OpenElement(125, "a");
            builder.AddAttribute(126, "href", release.Value.File);
            builder.AddAttribute(127, "target", "_blank");
            builder.AddAttribute(128, "style", "font-size: 12px; color: #1890ff;");
            builder.AddContent(129, release.Value.File);
            builder.CloseElement();
            builder.CloseElement();
        }

        // Offered for every release except the installed one, older or newer, so it serves both
        // upgrades and downgrades; incompatible releases get it as well.
        if (release.Key != installedVersion)
        {
            builder.OpenElement(130, "div");
            builder.AddAttribute(131, "style", "margin-top: 4px;");
            builder.OpenComponent<Button>(132);
            builder.AddComponentParameter(133, "Size", ButtonSize.Small);
            builder.AddComponentParameter(134, "Loading", isOperating);
            builder.AddComponentParameter(135, "Danger", true);
            builder.AddComponentParameter(136, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => InstallVersion(release.Key)));
            builder.AddAttribute(137, "ChildContent", (RenderFragment)(b =>
            {
                b.OpenComponent<Icon>(138);
                b.AddComponentParameter(139, "Type", IconType.Outline.Swap);
                b.CloseComponent();
                b.AddMarkupContent(140, "\r\n切换到此版本\r\n");
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Runs whenever parameters are set and refreshes every cached field for the current
    /// PluginPackage. PluginPackage must not be null here, because its Id is read directly.
    /// </summary>
    protected override void OnParametersSet()
    {
        isInstalled = PluginSystem.IsInstalled(PluginPackage.Id);
        installedVersion = PluginSystem.GetInstalledVersion(PluginPackage.Id);
        latestVersion = PluginSystem.GetLatestVersion(PluginPackage);
        // The update check runs only when the package is installed; otherwise hasUpdate is false
        // without calling HasUpdate.
        hasUpdate = isInstalled && PluginSystem.HasUpdate(PluginPackage);
        isInCart = IsInCart;
    }

    /// <summary>
    /// Sends the requested new state, the negation of the cached flag. The component does not flip
    /// isInCart itself, so the label changes only after the parent supplies a new IsInCart.
    /// </summary>
    private async Task ToggleCart()
    {
        await OnToggleCart.InvokeAsync(!isInCart);
    }

    /// <summary>
    /// Installs one package at the given version through the batch API, which takes a list of
    /// package/version pairs; here the list holds a single pair.
    /// </summary>
    private async Task InstallVersion(string version)
    {
        isOperating = true;
        // Renders now so the buttons show their loading state before the awaited install begins.
        StateHasChanged();

        try
        {
            var versionsToInstall = new List<KeyValuePair<PluginPackage, string>>
            {
                new(PluginPackage, version)
            };
            await PluginSystem.InstallPlugins(versionsToInstall);

            NotificationService.Success(new NotificationConfig
            {
                Message = $"已切换到版本 {version}"
            });
        }
        catch (Exception e)
        {
            // Failures are stored rather than rethrown; the error window displays them, and the
            // method goes on to reset the loading state.
            operException = e;
        }
        // Reached after both success and failure because the catch block does not rethrow; the
        // final StateHasChanged clears the loading spinners.
        isOperating = false;
        StateHasChanged();
    }
}
