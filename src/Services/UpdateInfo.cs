/*
 * Groups an update's version, release notes and download URL into one record with value-based
 * equality.
 */
namespace Belvirex.Components.Services;

public record UpdateInfo(string Version, string ReleaseNotes, string DownloadUrl);
