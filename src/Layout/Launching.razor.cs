/*
 * Blazor layout component whose only parameter is a subtitle string.
 */
using Microsoft.AspNetCore.Components;

namespace Belvirex.Components.Layout
{
    public partial class Launching : ComponentBase
    {
        [Parameter]
        public string SubTitle { get; set; }
    }
}
