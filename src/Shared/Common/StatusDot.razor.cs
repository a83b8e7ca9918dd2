/*
 * Draws a small round span that turns green when Online is true, and emits its CSS block after it
 * on every render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Belvirex.Components.Shared.Common;

public class StatusDot : ComponentBase
{
    [Parameter] public bool Online { get; set; }
    [Parameter] public string Style { get; set; } = "";

    private const string Styles = @"<style>
    .status-dot {
        width: 10px;
        height: 10px;
        border-radius: 50%;
        display: inline-block;
        border: 2px solid #fff;
    }

    .status-online {
        background-color: #52c41a;
    }
</style>";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        // When offline, only the base class is applied, so the dot's fill comes from Style or the
        // page's defaults.
        builder.AddAttribute(1, "class", "status-dot " + (Online ? "status-online" : ""));
        builder.AddAttribute(2, "style", Style);
        builder.CloseElement();

        builder.AddMarkupContent(4, Styles);
    }
}
