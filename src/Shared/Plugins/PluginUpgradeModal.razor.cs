/*
 * Upgrades the selected plugins to their new versions in one background call. If that call throws,
 * it reinstalls their old versions. The isUpgrading and isRollingBack flags drive the UI through
 * StateHasChanged between steps, and operException keeps the latest error. On success, the
 * upgraded items are removed from the list the parent supplied, the modal reports itself closed
 * through VisibleChanged, and OnUpgradeComplete is raised. After a successful rollback, only
 * OnUpgradeComplete is raised.
 */
using Belvirex.Framework;
using Belvirex.PluginMarket;
using AntDesign;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Belvirex.Components.Shared.Plugins;

public partial class PluginUpgradeModal : ComponentBase
{
    [Inject] private IMessageService      MessageService { get; set; }
    [Inject] private PluginSystem PluginSystem { get; set; }

    [Parameter] public bool                            Visible        { get; set; }
    [Parameter] public EventCallback<bool>             VisibleChanged { get; set; }
    [Parameter] public EventCallback                   OnUpgradeComplete { get; set; }
    [Parameter] public List<UpgradeItem>               UpgradeList    { get; set; } = new();
    [Parameter] public RenderFragment?                 HeaderContent { get; set; }

    private bool      isUpgrading;
    private bool      isRollingBack;
    private Exception operException;

    private async Task UpgradeSelected()
    {
        // Skips null and unselected entries. When nothing is selected, it returns before any state
        // changes.
        var toUpgrade = UpgradeList.Where(x => x != null && x.IsSelected).ToList();
        if (toUpgrade.Count == 0) return;

        isUpgrading = true;
        StateHasChanged();

        try
        {
            var upgradeVersions = toUpgrade
                .Select(item => new KeyValuePair<PluginPackage, string>(item.PluginPackage, item.NewVersion))
                .ToList();
            // Task.Run moves the install off the render thread. All plugin and version pairs go in
            // a single call.
            await Task.Run(() => PluginSystem.InstallPlugins(upgradeVersions));
            MessageService.SuccessAsync($"已升级 {toUpgrade.Count} 个插件");
            foreach (var item in toUpgrade)
            {
                // Removes the items from the same List instance the parent passed in, so the
                // parent also sees the shorter list.
                UpgradeList.Remove(item);
            }
            await VisibleChanged.InvokeAsync(false);
            await OnUpgradeComplete.InvokeAsync();
        }
        catch (Exception e)
        {
            operException = e;
            isRollingBack = true;
            StateHasChanged();
            try
            {
                // The rollback covers every attempted item and uses the OldVersion stored when the
                // item was built.
                var rollbackVersions = toUpgrade
                    .Select(item => new KeyValuePair<PluginPackage, string>(item.PluginPackage, item.OldVersion))
                    .ToList();
                await Task.Run(() => PluginSystem.InstallPlugins(rollbackVersions));
                MessageService.WarningAsync($"已回滚 {toUpgrade.Count} 个插件");
                await OnUpgradeComplete.InvokeAsync();
            }
            catch (Exception ex)
            {
                // A rollback failure replaces the upgrade error, and neither VisibleChanged nor
                // OnUpgradeComplete is raised.
                operException = ex;
            }
            isRollingBack = false;
        }

        isUpgrading = false;
        StateHasChanged();
    }
    
    public class UpgradeItem
    {
        public PluginPackage PluginPackage { get; init; }
        /// <summary>
        /// Items start selected, so by default an upgrade covers every listed plugin.
        /// </summary>
        public bool      IsSelected    { get; set; } = true;
        public bool      IsLocked      { get; init; }
        public string    NewVersion    { get; init; } = "";
        public string    OldVersion    { get; init; } = "";
    }
}
