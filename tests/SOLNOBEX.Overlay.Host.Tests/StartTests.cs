/*
 * Starts the app with a copy of the built example add-on in a fresh data folder, then checks that
 * the add-on loaded enabled, that the panel shows, and what was logged.
 */
namespace SOLNOBEX.Overlay.Host.Tests;

public class StartTests
{
    [Fact]
    public void Start_LoadsTheExampleAddon_ShowsThePanel_AndLogs()
    {
        var config = Path.Combine(Path.GetTempPath(), "solnobex-test-" + Guid.NewGuid().ToString("N"));
        // The add-on goes in its own folder under the path the host searches, inside the new
        // config home.
        var folder = Path.Combine(config, "SOLNOBEX Overlay", "addons", "ExampleAddon");
        Directory.CreateDirectory(folder);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "ExampleAddon.dll"), Path.Combine(folder, "ExampleAddon.dll"));
        using var host = new TestHost(config);

        host.App.Start();

        var example = host.Addon("Example Addon");
        Assert.True(example.Enabled);
        Assert.Null(example.LoadError);
        Assert.True(host.App.Panel.Visible);
        Assert.Contains("Example add-on ready", host.Log);
        Assert.Contains("SOLNOBEX Navigator started.", host.Log);
    }
}
