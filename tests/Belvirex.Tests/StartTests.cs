/*
 * Renders the app's Routes with a character folder whose character.json is cut off. It checks that
 * the JSON failure appears in an init-error dialog shown over the normal layout, and that closing
 * the dialog removes the error text while the sidebar stays.
 */
using Belvirex.Components;
using Belvirex.Foundation;

namespace Belvirex.Tests;

public class StartTests
{
    [Fact]
    public async Task ADamagedCharacterFileShowsTheInitErrorAndClosingItLeavesAWorkingWindow()
    {
        var folder = Directory.CreateDirectory(Path.Combine(BelvirexPath.StorageFolderPath, "Lumi" + Guid.NewGuid().ToString("N")[..6])).FullName;
        // The JSON stops mid-object, so parsing fails inside Newtonsoft.Json, whose name the shown
        // error is expected to contain.
        File.WriteAllText(Path.Combine(folder, "character.json"), """{ "Name": "Lumi", "StorageKey": "Lumi", """);
        await using var context = TestHost.CreateContext();
        // Program.ServiceProvider is static, so it is set by reflection to let start-up code reach
        // this test's services. The finally block sets it back to null.
        typeof(Program).GetProperty(nameof(Program.ServiceProvider))!.SetValue(null, context.Services);
        try
        {
            var routes = context.Render<Routes>();

            // The long timeout allows for start-up work that finishes after the first render.
            routes.WaitForAssertion(() => Assert.Contains("系统初始化异常", routes.Markup), TimeSpan.FromSeconds(30));
            Assert.Contains("Newtonsoft.Json", routes.Markup);
            Assert.NotNull(routes.Find(".global-sidebar"));

            routes.FindAll(".ant-modal").Single(m => m.TextContent.Contains("系统初始化异常")).QuerySelector(".ant-modal-close")!.Click();
            routes.WaitForAssertion(() => Assert.DoesNotContain("Newtonsoft.Json", routes.Markup));
            Assert.NotNull(routes.Find(".global-sidebar"));
        }
        finally
        {
            typeof(Program).GetProperty(nameof(Program.ServiceProvider))!.SetValue(null, null);
            Directory.Delete(folder, true);
        }
    }
}
