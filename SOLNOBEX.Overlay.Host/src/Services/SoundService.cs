using System.Media;
using System.Text;
using SCOverlay.API;

namespace SOLNOBEX.Overlay.Host.Services;

/// <summary>
/// Plays WAV files for add-ons. SoundPlayer has no volume of its own, so the 16-bit PCM samples
/// are scaled in memory before playing.
/// </summary>
public sealed class SoundService : ISoundService
{
    private readonly Action<string> _log;
    public SoundService(Action<string> log) => _log = log;

    /// <summary>
    /// Mono's SoundPlayer falls back to a silent device when ALSA opens no sound card, and
    /// PlaySync then loops for ever at full CPU. Mono's own device factory is asked once so that
    /// case is logged instead; on .NET Framework the type does not exist and this is false.
    /// </summary>
    private static readonly Lazy<bool> NoMonoSoundDevice = new(() =>
    {
        var device = typeof(SoundPlayer).Assembly.GetType("Mono.Audio.AudioDevice")
            ?.GetMethod("CreateDevice")?.Invoke(null, new object?[] { null });
        (device as IDisposable)?.Dispose();
        return device?.GetType().Name == "AudioDevice";
    });

    /// <summary>
    /// Reads, scales and plays on a pool thread so the caller (often the UI thread) never waits;
    /// PlaySync there lets a failure to play surface as an exception that is logged.
    /// </summary>
    public void PlayFile(string path, float volume = 1.0f)
    {
        Task.Run(() =>
        {
            try
            {
                var wav = ScaleWav(File.ReadAllBytes(path), volume);
                if (NoMonoSoundDevice.Value)
                    throw new InvalidOperationException("no sound device");
                using var player = new SoundPlayer(new MemoryStream(wav));
                player.PlaySync();
            }
            catch (Exception ex)
            {
                _log($"Sound '{path}' could not be played: {ex.Message}");
            }
        });
    }

    /// <summary>
    /// Multiplies each sample of the data chunk by volume, clamped to the 16-bit range, when the
    /// fmt chunk says 16 bits per sample; other formats are left as they are. Changes and returns
    /// the same array.
    /// </summary>
    internal static byte[] ScaleWav(byte[] wav, float volume)
    {
        var bits = 0;
        // RIFF chunks follow the 12-byte "RIFF<size>WAVE" header; each is padded to an even size.
        // A negative size only comes from a damaged file and would walk backwards for ever.
        var pos = 12;
        while (pos + 8 <= wav.Length)
        {
            var id = Encoding.ASCII.GetString(wav, pos, 4);
            var size = BitConverter.ToInt32(wav, pos + 4);
            if (size < 0)
                break;
            if (id == "fmt ")
                bits = BitConverter.ToInt16(wav, pos + 8 + 14);
            else if (id == "data" && bits == 16)
            {
                var end = Math.Min(wav.Length, pos + 8 + size);
                for (var i = pos + 8; i + 1 < end; i += 2)
                {
                    var sample = (int)Math.Round(BitConverter.ToInt16(wav, i) * volume);
                    var clamped = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, sample));
                    wav[i] = (byte)clamped;
                    wav[i + 1] = (byte)(clamped >> 8);
                }
            }
            pos += 8 + size + (size & 1);
        }
        return wav;
    }
}
