/*
 * Tests for host services: settings and hotkey bindings that persist across hosts sharing one
 * folder, add-on localization, WAV scaling and logging of failed playback, DPI scaling, game path
 * discovery in made folders, and the workbench refresh on add-ons. Wav builds a minimal PCM file
 * in memory so ScaleWav can be checked byte for byte.
 */
using SCOverlay.API;
using SOLNOBEX.Overlay.Host.Services;

namespace SOLNOBEX.Overlay.Host.Tests;

public class ServicesTests
{
    [Fact]
    public void Settings_SurviveARestart_AndASavedHotkeyWinsOverItsDefault()
    {
        // Not in a using block: only App is disposed, because TestHost.Dispose deletes ConfigHome
        // and the second host needs that folder.
        var first = new TestHost();
        first.App.Host.SetSetting("Probe.Color", "red");
        first.App.Host.RegisterHotkey(() => { }, "snap", "F9");
        first.App.Host.RebindHotkey("snap", "Ctrl+F5");
        first.App.Dispose();

        using var second = new TestHost(first.ConfigHome);
        // Registered again with its default F9; the saved Ctrl+F5 must win.
        second.App.Host.RegisterHotkey(() => { }, "snap", "F9");

        Assert.Equal("red", second.App.Host.GetSetting("Probe.Color", "none"));
        Assert.Contains(second.App.Host.GetRegisteredHotkeys(), h => h.Key == "snap" && h.Hotkey == "Ctrl+F5");
    }

    [Fact]
    public void T_GivesAnAddonsText_AndPassesAnUnknownKeyThrough()
    {
        using var host = new TestHost(null,
            "Loc { public override IDictionary<string, (string text, string description)> GetLocalizations() => " +
            "new Dictionary<string, (string text, string description)> { { \"loc.hello\", (\"Hallo\", null) } }; }");
        host.App.ReloadAddons();

        Assert.Equal("Hallo", host.App.Host.T("loc.hello"));
        // An unknown key comes back unchanged.
        Assert.Equal("loc.unknown", host.App.Host.T("loc.unknown"));
    }

    [Fact]
    public void PlayFile_ScalesTheSamplesOfAMadeWav_AndLogsAMissingFile()
    {
        // Doubling 30000 gives 60000, beyond short.MaxValue, so the expected results are clamped
        // to 32767 and -32768.
        short[] samples = { 1000, -1000, 30000, -30000 };
        var wav = Wav(samples);

        SoundService.ScaleWav(wav, 2f);

        // ScaleWav works in place: samples are read back from the same array, starting at byte 44,
        // two bytes each.
        var data = Enumerable.Range(0, samples.Length).Select(i => BitConverter.ToInt16(wav, 44 + 2 * i));
        Assert.Equal(new short[] { 2000, -2000, short.MaxValue, short.MinValue }, data);

        using var host = new TestHost();
        var missing = Path.Combine(host.ConfigHome, "missing.wav");
        host.App.Host.Sound.PlayFile(missing, 0.5f);
        // Polls for up to 100 × 20 ms = 2 s, because the log line may be written after PlayFile
        // returns.
        for (var i = 0; i < 100 && !host.App.Host.GetRecentLog().Any(l => l.Contains(missing)); i++)
            Thread.Sleep(20);
        Assert.Contains(host.App.Host.GetRecentLog(), l => l.Contains(missing) && l.Contains("could not be played"));
    }

    /// <summary>A mono 16-bit PCM WAV at 8 kHz: 44-byte header, then the samples.</summary>
    private static byte[] Wav(short[] samples)
    {
        var stream = new MemoryStream();
        var w = new BinaryWriter(stream);
        // RIFF size is 36 plus the data bytes: "WAVE" (4) + fmt chunk (24) + data header (8). Four
        // samples give 36 + 8 = 44.
        w.Write("RIFF".ToCharArray()); w.Write(36 + samples.Length * 2); w.Write("WAVE".ToCharArray());
        // fmt chunk of 16 bytes, format 1 (PCM), one channel.
        w.Write("fmt ".ToCharArray()); w.Write(16); w.Write((short)1); w.Write((short)1);
        // Byte rate 16000 = 8000 Hz × 1 channel × 2 bytes; block align 2; 16 bits per sample.
        w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
        w.Write("data".ToCharArray()); w.Write(samples.Length * 2);
        foreach (var s in samples) w.Write(s);
        return stream.ToArray();
    }

    [Fact]
    public void Scale_AndScaledFont_FollowTheScale()
    {
        using var host = new TestHost();
        var nyx = host.App.Host.Nyx;
        using var g = Graphics.FromHwnd(IntPtr.Zero);

        // Expected value is the size rounded at the screen's DPI: at 96 dpi 10.6 gives 11, and at
        // 144 dpi 15.9 gives 16.
        Assert.Equal((int)Math.Round(10.6f * g.DpiX / 96f), nyx.Scale(10.6f));
        Assert.Equal(nyx.Font(NyxFontRole.Body).Size * 1.5f, nyx.Font(NyxFontRole.Body, 1.5f).Size, 3);
    }

    [Fact]
    public void GamePaths_AreFoundInAMadeInstall_LiveBeforePtu_AndUnknownWithoutOne()
    {
        var empty = Path.Combine(Path.GetTempPath(), "solnobex-drive-" + Guid.NewGuid().ToString("N"));
        var drive = Path.Combine(Path.GetTempPath(), "solnobex-drive-" + Guid.NewGuid().ToString("N"));
        var game = Path.Combine(drive, "Program Files", "Roberts Space Industries", "StarCitizen");
        // global.ini exists only under LIVE; PTU is only an empty folder.
        var ini = Path.Combine(game, "LIVE", "data", "Localization", "english", "global.ini");
        Directory.CreateDirectory(Path.GetDirectoryName(ini)!);
        Directory.CreateDirectory(Path.Combine(game, "PTU"));
        Directory.CreateDirectory(empty);
        File.WriteAllText(ini, "");

        // The folders are deleted before the assertions, so the test expects the service to
        // resolve its paths when constructed.
        var found = new SpielPfadeService(new[] { empty, drive });
        var none = new SpielPfadeService(new[] { empty });
        Directory.Delete(drive, true);
        Directory.Delete(empty, true);

        Assert.True(found.Bekannt);
        // Game.log is expected under LIVE although no such file was made.
        Assert.Equal(Path.Combine(game, "LIVE", "Game.log"), found.GameLog);
        Assert.Equal(ini, found.GlobalIni);
        Assert.False(none.Bekannt);
        Assert.Null(none.GameLog);
        Assert.Null(none.GlobalIni);
    }

    [Fact]
    public void RefreshWorkbench_IsCalledOnAddonsThatHaveIt_PastOneThatThrows_AndOthersArePassedOver()
    {
        // Folder add-ons load before loose DLLs, so the throwing one is refreshed first.
        using var host = new TestHost(null, "Plain { }",
            "Broken { public void RefreshWorkbench() { throw new Exception(\"bench broke\"); } }");
        // Bench is built as a loose DLL directly in the add-ons root, not in a folder of its own.
        TestHost.BuildAddon(host.AddonsRoot, "Bench { public void RefreshWorkbench() { Calls.Add(\"Refresh\"); } }",
            Path.Combine(host.AddonsRoot, "Bench.dll"));

        host.App.Start();
        TestHost.Pump(900);

        // At least two refreshes within 900 ms show that the refresh repeats; Plain has no
        // RefreshWorkbench and is passed over.
        Assert.True(((TestAddon)host.Addon("Bench").Instance).Calls.Count(c => c == "Refresh") >= 2);
        // Exactly one log line names the refresh, although it ran more than once, and the next
        // assertion shows it carries the thrown message.
        Assert.Single(host.App.Host.GetRecentLog(), l => l.Contains("Workbench refresh"));
        Assert.Contains(host.App.Host.GetRecentLog(), l => l.Contains("Workbench refresh: bench broke"));
    }
}
