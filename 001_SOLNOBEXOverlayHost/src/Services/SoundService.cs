using SCOverlay.API;

namespace SOLNOBEX.Overlay.Host.Services;

// SKELETON: filled by issue 3.
public sealed class SoundService : ISoundService
{
    private readonly Action<string> _log;
    public SoundService(Action<string> log) => _log = log;
    public void PlayFile(string path, float volume = 1.0f) { }
}
