/*
 * Sound playback contract; the volume is 1.0 when a caller omits it.
 */
namespace SCOverlay.API;

public interface ISoundService
{
    void PlayFile(string path, float volume = 1.0f);
}
