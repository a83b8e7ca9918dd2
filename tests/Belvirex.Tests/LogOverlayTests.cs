/*
 * Checks the floating log overlay end to end: an error logged through BelvirexLog shows up as a
 * badge count and in the error tab; the error list keeps only its newest entries; and the export
 * is passed to JavaScript with the colour escape codes removed.
 */
using Belvirex.Components.Overlay;
using Belvirex.Foundation;

namespace Belvirex.Tests;

public class LogOverlayTests
{
    [Fact]
    public async Task LoggedErrorReachesErrorTabAndBadge_ClearEmptiesIt()
    {
        await using var context = TestHost.CreateContext();
        var overlay = context.Render<LogOverlay>();

        BelvirexLog.LogError("装载失败");

        // The entry arrives outside any render, so the test waits for the badge rather than
        // checking it right away.
        overlay.WaitForAssertion(() => Assert.Equal("1", overlay.Find(".log-fab-badge").TextContent));
        await overlay.Find(".log-floating-button").ClickAsync(new());
        await overlay.FindAll(".ant-tabs-tab").Single(t => t.TextContent.Contains("错误")).ClickAsync(new());
        Assert.Contains("装载失败", overlay.Find(".log-container").TextContent);
        // Opening the error tab marks the errors as seen, so the badge disappears.
        Assert.Empty(overlay.FindAll(".log-fab-badge"));

        await overlay.FindAll("button").Single(b => b.TextContent.Contains("清空")).ClickAsync(new());
        Assert.Empty(overlay.FindAll(".log-container .log-line"));
    }

    [Fact]
    public async Task ErrorsAreTrimmedToTheMax()
    {
        await using var context = TestHost.CreateContext();
        var overlay = context.Render<LogOverlay>();

        // Thirty-five errors against a maximum of 30: entries 0 to 4 are dropped, so the first
        // line left is entry 5.
        for (var i = 0; i < 35; i++)
            BelvirexLog.LogError($"错误 {i}");

        await overlay.Find(".log-floating-button").ClickAsync(new());
        overlay.FindAll(".ant-tabs-tab").Single(t => t.TextContent.Contains("错误")).Click();
        overlay.WaitForAssertion(() =>
        {
            var lines = overlay.FindAll(".log-container .log-line");
            Assert.Equal(30, lines.Count);
            Assert.StartsWith("错误 5", lines[0].TextContent);
        });
    }

    [Fact]
    public async Task ExportStripsAnsiColours()
    {
        await using var context = TestHost.CreateContext();
        var overlay = context.Render<LogOverlay>();

        BelvirexLog.LogInfo("导出这一行");

        overlay.Find(".log-floating-button").Click();
        overlay.WaitForAssertion(() => Assert.Contains("导出这一行", overlay.Find(".log-container").TextContent));
        overlay.FindAll("button").Single(b => b.TextContent.Contains("导出")).Click();

        var text = "";
        // The export goes through the belvirexDownloadText JS call, and its first argument is the
        // file text.
        overlay.WaitForAssertion(() => text = (string)context.JSInterop.Invocations["belvirexDownloadText"].Single().Arguments[0]!);
        Assert.Contains("[INFO] 导出这一行", text);
        // 27 (0x1B) is the escape character that starts an ANSI colour code, so its absence shows
        // the colours were stripped.
        Assert.DoesNotContain('\u001b', text);
    }
}
