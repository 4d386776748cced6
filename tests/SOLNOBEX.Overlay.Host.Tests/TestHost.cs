using System.Diagnostics;
using System.Runtime.InteropServices;
using SCOverlay.API;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SOLNOBEX.Overlay.Host.Tests;

/// <summary>
/// The host as Program.Main builds it, on a data folder of its own (ApplicationData is
/// $XDG_CONFIG_HOME under Mono), with add-ons put in that folder's search root.
/// </summary>
public sealed class TestHost : IDisposable
{
    public string ConfigHome { get; }
    public string DataRoot => Path.Combine(ConfigHome, "SOLNOBEX Overlay");
    public string AddonsRoot => Path.Combine(DataRoot, "addons");
    public AppController App { get; }

    public TestHost(string? configHome = null, params string[] addons)
    {
        ConfigHome = configHome ?? Path.Combine(Path.GetTempPath(), "solnobex-test-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
        foreach (var source in addons)
            BuildAddon(AddonsRoot, source);
        App = new AppController();
    }

    public string Log => File.ReadAllText(Path.Combine(DataRoot, "debug.log"));

    /// <summary>Runs the UI thread's messages and timers for the given time.</summary>
    public static void Pump(int milliseconds = 100)
    {
        var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
        do
        {
            Application.DoEvents();
            Thread.Sleep(10);
        } while (DateTime.UtcNow < until);
    }

    /// <summary>The stand-in keyboard of stubs/user32.c.</summary>
    [DllImport("user32.dll")]
    public static extern void StubKeyEvent(int vk, int down);

    public static void Press(params Keys[] keys)
    {
        foreach (var k in keys) StubKeyEvent((int)k, 1);
        foreach (var k in Enumerable.Reverse(keys)) StubKeyEvent((int)k, 0);
    }

    /// <summary>
    /// Compiles an add-on whose class, named as the first word of the source, derives from
    /// TestAddon: "Name { override members }". The DLL goes to root/Name/Name.dll unless a
    /// folder and file are given.
    /// </summary>
    public static string BuildAddon(string root, string source, string? dllPath = null)
    {
        var name = source.Split(' ', '{')[0];
        dllPath ??= Path.Combine(root, name, name + ".dll");
        Directory.CreateDirectory(Path.GetDirectoryName(dllPath)!);
        var cs = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".cs");
        File.WriteAllText(cs, "using System; using System.Collections.Generic; using System.Drawing; using SCOverlay.API;\n" +
            "[Addon] public class " + source.Insert(name.Length, " : SOLNOBEX.Overlay.Host.Tests.TestAddon "));
        var here = AppContext.BaseDirectory;
        var psi = new ProcessStartInfo("mcs",
            $"-nologo -t:library -out:\"{dllPath}\" -r:System.Drawing -r:System.Windows.Forms " +
            $"-r:\"{Path.Combine(here, "SCOverlay.API.dll")}\" -r:\"{typeof(TestAddon).Assembly.Location}\" \"{cs}\"")
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        File.Delete(cs);
        Assert.True(p.ExitCode == 0, output);
        return dllPath;
    }

    public Addons.LoadedAddon Addon(string name) => App.Loader.Loaded.Single(a => a.Instance.Name == name);

    public void Dispose()
    {
        App.Dispose();
        foreach (var form in Application.OpenForms.Cast<Form>().ToArray())
            form.Dispose();
        Pump(20);
        try { Directory.Delete(ConfigHome, true); } catch { }
    }
}

/// <summary>The base of the add-ons the tests compile: records what the host calls.</summary>
public class TestAddon : IAddon
{
    public IAddonHost? Host;
    public readonly List<string> Calls = new();
    public virtual string Name => GetType().Name;
    public string Author => "tests";
    public string Version => "1";
    public virtual void Initialize(IAddonHost host) { Host = host; Calls.Add("Initialize"); }
    public virtual IEnumerable<AddonButton> GetMainMenuButtons() => Array.Empty<AddonButton>();
    public virtual void Draw(Graphics g, Rectangle bounds) => Calls.Add("Draw");
    public virtual IEnumerable<AddonControl> GetSettingsControls() => Array.Empty<AddonControl>();
    public virtual UserControl? GetSettingsControl(IAddonHost host) => null;
    public virtual void Shutdown() => Calls.Add("Shutdown");
    public virtual void OnOverlayVisibilityChanged(bool isVisible) => Calls.Add("Visible " + isVisible);
    public virtual IDictionary<string, (string text, string? description)> GetLocalizations() =>
        new Dictionary<string, (string text, string? description)>();
    public virtual void OnExclusiveHotkey() => Calls.Add("OnExclusiveHotkey");
}
