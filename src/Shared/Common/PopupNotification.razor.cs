/*
 * Renders a card fixed to the bottom-right corner with an optional icon and title header, a body
 * and a footer. The body comes from a RenderFragment or from a lightly formatted text string. The
 * footer is either a progress bar or caller-supplied actions. Each render also emits the
 * component's own style block, whose slide-in and slide-out animations are chosen by isFadingOut.
 * Dismiss runs the exit: it switches to the fade-out class, waits FadeOutDelay milliseconds, then
 * raises VisibleChanged. Visible is not read during rendering, so removing the card is left to the
 * parent.
 */
using AntDesign;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System.Net;
using System.Text.RegularExpressions;

namespace Belvirex.Components.Shared.Common;

public class PopupNotification : ComponentBase
{
    [Parameter] public bool Visible { get; set; } = true;
    [Parameter] public string Title { get; set; }
    [Parameter] public string Icon { get; set; }
    [Parameter] public RenderFragment Body { get; set; }
    [Parameter] public string BodyText { get; set; }
    [Parameter] public RenderFragment Actions { get; set; }
    [Parameter] public EventCallback VisibleChanged { get; set; }
    [Parameter] public bool ProgressVisible { get; set; }
    [Parameter] public int ProgressValue { get; set; }
    [Parameter] public string Style { get; set; }
    /// <summary>
    /// The default of 500 ms matches the 0.5s popupSlideOut duration in Styles. Changing one
    /// without the other either cuts the animation short or leaves the card transparent, because
    /// the animation uses forwards fill, until the delay ends.
    /// </summary>
    [Parameter] public int FadeOutDelay { get; set; } = 500;

    /// <summary>
    /// This is true only inside Dismiss, between the start of the fade and the end of the delay.
    /// </summary>
    private bool isFadingOut;

    /// <summary>
    /// This CSS is written into the output as raw markup on every render. The class names used in
    /// BuildRenderTree must match the ones defined here.
    /// </summary>
    private const string Styles = @"<style>
    .popup-notification {
        position: fixed;
        bottom: 24px;
        right: 24px;
        z-index: 9999;
        pointer-events: auto;
    }

    .popup-card {
        background: #fff;
        border-radius: 8px;
        padding: 16px;
        box-shadow: 0 6px 16px rgba(0, 0, 0, 0.15);
        border: 1px solid #f0f0f0;
        width: 320px;
        max-height: 60vh;
    }

    .popup-header {
        display: flex;
        align-items: center;
        gap: 8px;
        margin-bottom: 12px;
    }

    .popup-title {
        font-size: 15px;
        font-weight: 600;
        color: rgba(0, 0, 0, 0.85);
    }

    .popup-body {
        font-size: 13px;
        color: rgba(0, 0, 0, 0.65);
        margin-bottom: 12px;
        max-height: 40vh;
        overflow-y: auto;
        line-height: 1.6;
    }

    .popup-actions {
        display: flex;
        gap: 8px;
        align-items: center;
    }

    .fade-in {
        animation: popupSlideIn 0.3s ease-out;
    }

    .fade-out {
        animation: popupSlideOut 0.5s ease-in forwards;
    }

    @keyframes popupSlideIn {
        from {
            opacity: 0;
            transform: translateY(20px);
        }
        to {
            opacity: 1;
            transform: translateY(0);
        }
    }

    @keyframes popupSlideOut {
        from {
            opacity: 1;
            transform: translateY(0);
        }
        to {
            opacity: 0;
            transform: translateY(20px);
        }
    }
</style>";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // Switching the class from fade-in to fade-out replaces the running animation with the
        // slide-out one.
        builder.AddAttribute(1, "class", "popup-notification " + (isFadingOut ? "fade-out" : "fade-in"));
        builder.AddAttribute(2, "style", Style);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "popup-card");

        // The header row is rendered only when at least one of Icon or Title is set, so no empty
        // header takes up margin.
        if (Title != null || Icon != null)
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "popup-header");
            if (Icon != null)
            {
                builder.OpenComponent<Icon>(7);
                builder.AddComponentParameter(8, "Type", Icon);
                builder.AddComponentParameter(9, "Style", "font-size: 18px; color: #1890ff;");
                builder.CloseComponent();
            }
            if (Title != null)
            {
                builder.OpenElement(10, "span");
                builder.AddAttribute(11, "class", "popup-title");
                builder.AddContent(12, Title);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        if (Body != null)
        {
            // Body takes precedence: when both Body and BodyText are set, BodyText is ignored.
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "popup-body");
            builder.AddContent(15, Body);
            builder.CloseElement();
        }
        else if (!string.IsNullOrEmpty(BodyText))
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "popup-body");
            // The MarkupString cast bypasses Blazor's own encoding, which is why RenderMarkdown
            // encodes the text itself before adding tags.
            builder.AddContent(18, (MarkupString)RenderMarkdown(BodyText));
            builder.CloseElement();
        }

        // While ProgressVisible is true, the progress bar replaces Actions in the footer.
        if (ProgressVisible)
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "popup-actions");
            builder.OpenComponent<Progress>(21);
            // Percent takes a double, and the int is passed through unscaled, so a ProgressValue
            // of 42 draws 42%.
            builder.AddComponentParameter(22, "Percent", (double)ProgressValue);
            builder.AddComponentParameter(23, "Status", ProgressStatus.Active);
            builder.AddComponentParameter(24, "Style", "width: 100%;");
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (Actions != null)
        {
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "popup-actions");
            builder.AddContent(27, Actions);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(29, Styles);
    }

    public async Task Dismiss()
    {
        isFadingOut = true;
        // The re-render is forced before awaiting so the fade-out class reaches the page while the
        // delay runs.
        StateHasChanged();

        await Task.Delay(FadeOutDelay);

        // The flag is cleared so that, if the parent shows this instance again, it renders with
        // fade-in.
        isFadingOut = false;
        Visible = false;
        await VisibleChanged.InvokeAsync();
    }

    private string RenderMarkdown(string text)
    {
        if (string.IsNullOrEmpty(text))
            return "";

        // Encoding comes first, so any HTML in the input is shown literally, and the only tags in
        // the result are the ones the next two steps add. Asterisks are untouched by encoding. For
        // example, "a < **b**\nc" becomes "a &lt; <b …>b</b><br/>c".
        text = WebUtility.HtmlEncode(text);
        // The lazy .+? pairs each marker with the nearest closing one, so "**x** and **y**" yields
        // two bold spans. Because . does not match a newline, bold never spans lines.
        text = Regex.Replace(text, @"\*\*(.+?)\*\*", "<b style=\"color: #1890ff;\">$1</b>");
        return text.Replace("\n", "<br/>");
    }
}
