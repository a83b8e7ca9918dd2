/*
 * Finds the online plugins that have a newer version and keeps them as a list of upgrade items,
 * with their count, for the upgrade modal. The list is built in OnInitialized and rebuilt each
 * time the plugin system raises PluginSynced. The handler added in OnInitialized is removed in
 * Dispose. A hide-animation flag is read from, and written back to, a settings object stored under
 * one key.
 */
using System;
using Belvirex.Framework;
using AntDesign;
using Microsoft.AspNetCore.Components;

namespace Belvirex.Components.Shared.Plugins;

public partial class PluginUpgradeButton : ComponentBase, IDisposable
{
    [Inject] private StorageSystem         StorageSystem { get; set; }
    [Inject] private PluginSystem PluginSystem  { get; set; }

    private int  upgradableCount;
    private bool showUpgradeModal;
    private bool hideUpgradeAnimation;

    private List<PluginUpgradeModal.UpgradeItem> upgradeList = new();

    protected override void OnInitialized()
    {
        var config = StorageSystem.GetObject<UpgradeAnimationConfig>("Settings/PluginMarketViewConfig", new UpgradeAnimationConfig());
        // If storage returns null, the flag falls back to false.
        hideUpgradeAnimation = config?.HideUpgradeAnimation ?? false;

        UpdateUpgradeList();
        PluginSystem.PluginSynced += UpdateUpgradeList;
    }

    public void Dispose()
    {
        PluginSystem.PluginSynced -= UpdateUpgradeList;
    }

    private void UpdateUpgradeList()
    {
        // Example: three online plugins, one with an update, give one item holding that plugin's
        // latest and installed versions, and a count of 1.
        upgradeList = PluginSystem.GetAllOnlinePlugins().Values
            .Where(p => PluginSystem.HasUpdate(p))
            .Select(p => new PluginUpgradeModal.UpgradeItem
            {
                PluginPackage = p,
                NewVersion    = PluginSystem.GetLatestVersion(p),
                OldVersion    = PluginSystem.GetInstalledVersion(p.Id),
            })
            .ToList();

        upgradableCount = upgradeList.Count;
        // InvokeAsync runs the re-render on the component's dispatcher, even when PluginSynced is
        // raised on another thread.
        InvokeAsync(StateHasChanged);
    }

    private void OnHideAnimationChanged(bool checkedValue)
    {
        // Reads the stored object again and uses a new instance if storage returns null. It then
        // saves the object under the same key.
        var config = StorageSystem.GetObject<UpgradeAnimationConfig>("Settings/PluginMarketViewConfig", new UpgradeAnimationConfig()) 
                     ?? new UpgradeAnimationConfig();
        config.HideUpgradeAnimation = checkedValue;
        StorageSystem.SetObject("Settings/PluginMarketViewConfig", config);
        StateHasChanged();
    }

    private class UpgradeAnimationConfig
    {
        public bool HideUpgradeAnimation { get; set; }
    }
}
