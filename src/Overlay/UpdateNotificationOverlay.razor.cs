/*
 * Decides at initialization which update prompts to show. The client prompt appears when a new
 * client version is reported, and is flagged major by comparing major versions. The plugin prompt
 * lists forced plugins first, locked and preselected, then other online plugins that have updates,
 * unselected. UpdateClient runs the client download, pushing progress into component state, and
 * restores the idle state if it throws.
 */
using AntDesign;
using Belvirex.Components.Shared.Plugins;
using Belvirex.Components.Services;
using Belvirex.PluginContext;
using Belvirex.PluginMarket;
using Belvirex.Framework;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Belvirex.Components.Overlay
{
    public partial class UpdateNotificationOverlay : ComponentBase
    {
        [Inject]
        private ClientUpgrade ClientUpgrade { get; set; } = null!;

        [Inject]
        private PluginSystem PluginSystem { get; set; } = null!;
        private bool showAppUpdate;
        private bool isMajorUpdate;
        private bool showPluginUpgrade;
        private bool hasForceUpgrade;
        private readonly List<PluginUpgradeModal.UpgradeItem> pluginUpgradeList = new();
        private bool isDownloading;
        private int downloadProgress;

        protected override void OnInitialized()
        {
            CheckClientUpgrade();
            CheckPluginUpdates();
        }

        private void CheckClientUpgrade()
        {
            if (ClientUpgrade.NewVersion != null)
            {
                showAppUpdate = true;
                // True only when GetMajorVersion of the new version is strictly greater than that
                // of ClientVersion; equal values leave it false.
                isMajorUpdate = DependencyResolver.GetMajorVersion(ClientUpgrade.NewVersion.Version) > DependencyResolver.GetMajorVersion(PluginSystem.ClientVersion);
            }
        }

        private void CheckPluginUpdates()
        {
            var forcePlugins = PluginSystem.GetForceUpgradedPlugins();
            // These ids keep forced plugins out of the second pass, so no plugin is listed twice.
            var forceIds = new HashSet<string>(forcePlugins.Select(p => p.Id));
            // Set from the forced list itself, so it stays true even if none of those plugins gets
            // an entry below.
            hasForceUpgrade = forcePlugins.Count > 0;

            foreach (var pkg in forcePlugins)
            {
                var installed = PluginSystem.GetInstalledVersion(pkg.Id);
                var latest = PluginSystem.GetLatestVersion(pkg);
                // A plugin gets an entry only when both the installed and the latest version
                // strings are non-empty.
                if (!string.IsNullOrEmpty(installed) && !string.IsNullOrEmpty(latest))
                {
                    pluginUpgradeList.Add(new PluginUpgradeModal.UpgradeItem
                    {
                        PluginPackage = pkg,
                        OldVersion = installed,
                        NewVersion = latest,
                        IsLocked = true,
                        IsSelected = true
                    });
                }
            }

            // The filter runs lazily, during the foreach below.
            var noForcePlugins = PluginSystem.GetAllOnlinePlugins().Values
                .Where(p => !forceIds.Contains(p.Id) && PluginSystem.HasUpdate(p));

            foreach (var pkg in noForcePlugins)
            {
                var installed = PluginSystem.GetInstalledVersion(pkg.Id);
                var latest = PluginSystem.GetLatestVersion(pkg);
                if (!string.IsNullOrEmpty(installed) && !string.IsNullOrEmpty(latest))
                {
                    pluginUpgradeList.Add(new PluginUpgradeModal.UpgradeItem
                    {
                        PluginPackage = pkg,
                        OldVersion = installed,
                        NewVersion = latest,
                        IsSelected = false
                    });
                }
            }

            // With no entries, showPluginUpgrade stays false and the plugin prompt is not shown.
            if (pluginUpgradeList.Count > 0)
            {
                showPluginUpgrade = true;
            }
        }

        private async Task UpdateClient()
        {
            isDownloading = true;
            // Rerenders before the download is awaited, so the downloading state is visible from
            // the start.
            await InvokeAsync(StateHasChanged);

            try
            {
                await ClientUpgrade.ApplyNewVersion(progress =>
                {
                    downloadProgress = progress;
                    // The callback is synchronous, so the rerender is dispatched through
                    // InvokeAsync without awaiting it; this also routes calls from other threads
                    // to the renderer.
                    _ = InvokeAsync(StateHasChanged);
                });
            }
            catch (Exception ex)
            {
                // Resets the progress state and rerenders, so the update can be started again.
                isDownloading = false;
                downloadProgress = 0;
                Console.WriteLine($"更新失败: {ex.Message}");
                await InvokeAsync(StateHasChanged);
            }
        }
    }
}
