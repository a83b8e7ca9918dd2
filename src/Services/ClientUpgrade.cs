using System.Reflection;

namespace Belvirex.Components.Services;

/// <summary>
/// The client's own upgrade: the update feed says the newest version and where its installer is.
/// </summary>
public class ClientUpgrade
{
    public string CurrentVersion { get; } =
        typeof(ClientUpgrade).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion.Split('+')[0];

    /// <summary>
    /// Null while the client is up to date.
    /// </summary>
    public UpdateInfo? NewVersion { get; private set; }

    public Task FetchNewVersion() => throw new NotImplementedException("[hosts]");

    public Task ApplyNewVersion(Action<int> onProgress) => throw new NotImplementedException("[hosts]");
}
