using SCOverlay.API;

namespace SOLNOBEX.Overlay.Host.Services;

/// <summary>
/// Finds the game's install: the LIVE, else the PTU channel folder under
/// Program Files\Roberts Space Industries\StarCitizen on a fixed drive.
/// </summary>
public sealed class SpielPfadeService : ISpielPfade
{
    public SpielPfadeService()
        : this(DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed).Select(d => d.RootDirectory.FullName))
    {
    }

    internal SpielPfadeService(IEnumerable<string> driveRoots)
    {
        var channel = driveRoots
            .SelectMany(root => new[] { "LIVE", "PTU" }.Select(name =>
                Path.Combine(root, "Program Files", "Roberts Space Industries", "StarCitizen", name)))
            .FirstOrDefault(Directory.Exists);
        if (channel == null)
            return;
        Bekannt = true;
        GameLog = Path.Combine(channel, "Game.log");
        var ini = Path.Combine(channel, "data", "Localization", "english", "global.ini");
        GlobalIni = File.Exists(ini) ? ini : null;
    }

    public bool Bekannt { get; }
    public string? GameLog { get; }
    public string? GlobalIni { get; }
}
