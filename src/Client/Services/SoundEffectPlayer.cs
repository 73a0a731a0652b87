using System.IO;
using System.Media;
using Frontier.Client.Models;

namespace Frontier.Client.Services;

/// <summary>
/// Plays a sound pack's WAV files as effects, at master × effects volume, by scaling the 16-bit
/// PCM samples in memory before System.Media.SoundPlayer plays them.
/// </summary>
public sealed class SoundEffectPlayer
{
    private const int PcmFormat = 1;
    private readonly ClientConfiguration _configuration;
    private readonly Random _random = new();
    private readonly object _gate = new();
    private SoundPlayer? _player;

    /// <summary>
    /// The volume and mute fields are read at each play, so changed settings apply at once.
    /// </summary>
    public SoundEffectPlayer(ClientConfiguration configuration)
    {
        _configuration = configuration;
    }

    /// <summary>
    /// Plays one random sound of the event (name compared without case), found through
    /// locateSoundFile; an unknown event or a missing file plays nothing.
    /// </summary>
    public void PlayEvent(SoundPackManifest manifest, string eventName, Func<string, string?> locateSoundFile)
    {
        if (!manifest.Events.TryGetValue(eventName, out SoundEventDefinition? definition))
        {
            definition = manifest.Events.FirstOrDefault(item => string.Equals(item.Key, eventName, StringComparison.OrdinalIgnoreCase)).Value;
        }
        List<string> sounds = definition?.Sounds?.Where(name => !string.IsNullOrWhiteSpace(name)).ToList() ?? [];
        if (sounds.Count == 0)
        {
            return;
        }
        string? path = locateSoundFile(sounds[_random.Next(sounds.Count)]);
        if (path != null)
        {
            Play(path);
        }
    }

    /// <summary>
    /// Plays a 16-bit PCM WAV file without waiting for it to end and returns the scaled bytes
    /// played, or null when muted or when the file is missing or not such a WAV file. A failure
    /// of the sound device itself is ignored.
    /// </summary>
    public byte[]? Play(string wavPath)
    {
        if (_configuration.SoundsMuted || _configuration.AllAudioSilenced || !File.Exists(wavPath))
        {
            return null;
        }
        byte[] bytes;
        try
        {
            bytes = File.ReadAllBytes(wavPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
        if (!TryFindPcmData(bytes, out int dataOffset, out int dataLength))
        {
            return null;
        }
        double factor = _configuration.MasterSoundVolumePercent / 100.0 * (_configuration.EffectsVolumePercent / 100.0);
        Scale(bytes, dataOffset, dataLength, factor);
        lock (_gate)
        {
            try
            {
                // The previous player is stopped and released; the new one is kept until the next
                // play so that its sound is not collected while it plays. The memory stream is
                // left to the collector: Mono reads it later on a pool thread, where a closed
                // stream would end the process.
                _player?.Stop();
                _player?.Dispose();
                _player = new SoundPlayer(new MemoryStream(bytes, false));
                _player.Play();
            }
            catch (Exception)
            {
                // No audio device, or one that refuses the sound: the game goes on without it.
            }
        }
        return bytes;
    }

    /// <summary>
    /// Walks the RIFF chunks (word-aligned) for a PCM "fmt " chunk with 16 bits per sample and
    /// the "data" chunk, whose length is cut to the file when the header claims more.
    /// </summary>
    private static bool TryFindPcmData(byte[] bytes, out int dataOffset, out int dataLength)
    {
        dataOffset = 0;
        dataLength = 0;
        if (bytes.Length < 12 || !HasId(bytes, 0, "RIFF") || !HasId(bytes, 8, "WAVE"))
        {
            return false;
        }
        bool pcm16 = false;
        long offset = 12;
        while (offset + 8 <= bytes.Length)
        {
            int start = (int)offset + 8;
            long size = BitConverter.ToUInt32(bytes, (int)offset + 4);
            if (HasId(bytes, (int)offset, "fmt "))
            {
                if (size < 16 || start + 16 > bytes.Length)
                {
                    return false;
                }
                pcm16 = BitConverter.ToUInt16(bytes, start) == PcmFormat && BitConverter.ToUInt16(bytes, start + 14) == 16;
            }
            else if (HasId(bytes, (int)offset, "data"))
            {
                dataOffset = start;
                dataLength = (int)Math.Min(size, bytes.Length - start);
                return pcm16;
            }
            offset = start + size + (size & 1);
        }
        return false;
    }

    private static bool HasId(byte[] bytes, int offset, string id) =>
        bytes[offset] == id[0] && bytes[offset + 1] == id[1] && bytes[offset + 2] == id[2] && bytes[offset + 3] == id[3];

    /// <summary>
    /// Multiplies each little-endian 16-bit sample in place, clamped to the range of a short.
    /// </summary>
    private static void Scale(byte[] bytes, int offset, int length, double factor)
    {
        for (int index = offset; index + 1 < offset + length; index += 2)
        {
            short sample = (short)(bytes[index] | (bytes[index + 1] << 8));
            int scaled = Math.Clamp((int)Math.Round(sample * factor), short.MinValue, short.MaxValue);
            bytes[index] = (byte)scaled;
            bytes[index + 1] = (byte)(scaled >> 8);
        }
    }
}
