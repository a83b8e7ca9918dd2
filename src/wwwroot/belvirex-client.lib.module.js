// Blazor runs this before the circuit starts, so window.belvirexLaunching exists however fast start-up
// ends; Launching.razor loads the same script again once its stars container is on the page.
export function beforeStart() {
    return import('./Components/Layout/Launching.razor.js');
}
