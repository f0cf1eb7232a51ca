/*
 * Plays short generated tones for client events without any audio files. Play maps each sound to a
 * list of frequencies, builds a 16-bit mono PCM WAV for them in memory, and hands it to an NAudio
 * WaveOutEvent. A call stops and releases whatever is still playing before starting its own, all
 * under one lock, so only one sound plays at a time. When the chosen output device fails, it
 * retries once on the default device (-1), and any further failure is swallowed.
 */
using NAudio.Wave;

namespace SyroTro.Native.Services;

/// <summary>Generates short, non-harsh UI/state sounds so the native client needs no binary audio assets.</summary>
public sealed class ChannelSoundService : IDisposable
{
    readonly object _gate = new();
    WaveOutEvent? _player;
    WaveFileReader? _reader;
    MemoryStream? _stream;
    public bool Enabled { get; set; } = true;
    public int Volume { get; set; } = 60;
    public int OutputDevice { get; set; } = -1;

    public void Play(ChannelSound sound)
    {
        if (!Enabled || Volume <= 0) return;
        var frequencies = sound switch
        {
            ChannelSound.ParticipantJoined => new[] { 523.25, 783.99 },
            ChannelSound.ParticipantLeft => new[] { 783.99, 523.25 },
            ChannelSound.ServerConnected => new[] { 440, 659.25, 880 },
            ChannelSound.ConnectionLost => new[] { 220, 220, 164.81 },
            ChannelSound.RoomJoined => new[] { 392, 523.25, 659.25 },
            ChannelSound.RoomLeft => new[] { 659.25, 493.88, 349.23 },
            ChannelSound.MicrophoneEnabled => new[] { 659.25, 880 },
            ChannelSound.MicrophoneDisabled => new[] { 440, 329.63 },
            ChannelSound.SoundEnabled => new[] { 523.25, 698.46 },
            ChannelSound.SoundDisabled => new[] { 349.23, 261.63 },
            ChannelSound.ChatMessage => new[] { 659.25 },
            _ => new[] { 440.0 },
        };

        lock (_gate)
        {
            DisposePlayback();
            // Only -1 through DeviceCount-1 are accepted. With two devices, an OutputDevice of 3
            // falls back to the default -1.
            var device = OutputDevice >= -1 && OutputDevice < WaveOut.DeviceCount ? OutputDevice : -1;
            var wave = BuildWave(frequencies, Math.Clamp(Volume, 0, 100));
            // The filter gives a retry on the default device only when a specific device failed. A
            // failure on -1 goes straight to the last catch.
            try { StartPlayback(wave, device); }
            catch (Exception) when (device != -1)
            {
                DisposePlayback();
                try { StartPlayback(wave, -1); }
                catch { DisposePlayback(); }
            }
            catch { DisposePlayback(); }
        }
    }

    void StartPlayback(byte[] wave, int device)
    {
        // The stream, reader and player are kept in fields because the player keeps reading them
        // after Play returns. DisposePlayback releases them later.
        _stream = new MemoryStream(wave, false);
        _reader = new WaveFileReader(_stream);
        _player = new WaveOutEvent { DeviceNumber = device, BufferMilliseconds = 40 };
        _player.Init(_reader);
        _player.Play();
    }

    static byte[] BuildWave(double[] frequencies, int volume)
    {
        // Integer math gives tone = 22050*14/100 = 3087 samples (about 140 ms) and silence =
        // 22050/100 = 220 samples per frequency.
        const int rate = 22050, tone = rate * 14 / 100, silence = rate / 100;
        // Each sample takes two bytes, so a two-frequency sound needs 2 * (3087 + 220) * 2 = 13228
        // data bytes.
        var dataSize = frequencies.Length * (tone + silence) * 2;
        using var stream = new MemoryStream(44 + dataSize);
        using var writer = new BinaryWriter(stream);
        // Writes the standard 44-byte RIFF header: the RIFF size is 36 plus the data size, then a
        // 16-byte fmt chunk with PCM format 1, one channel, the rate, byte rate rate*2, block
        // align 2 and 16 bits per sample.
        writer.Write("RIFF"u8); writer.Write(36 + dataSize); writer.Write("WAVEfmt "u8);
        writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(rate); writer.Write(rate * 2);
        writer.Write((short)2); writer.Write((short)16); writer.Write("data"u8); writer.Write(dataSize);

        // At volume 60 the peak is 32767 * 0.6 * 0.07 ≈ 1376, far below full scale.
        var amplitude = short.MaxValue * (volume / 100.0) * 0.07;
        foreach (var frequency in frequencies)
        {
            for (var i = 0; i < tone; i++)
            {
                // The envelope rises linearly over the first 264.6 samples (about 12 ms) and falls
                // linearly to zero by the tone's end. At i = 132 it is about 0.5 * 0.957 ≈ 0.48.
                var envelope = Math.Min(1, i / (rate * 0.012)) * Math.Max(0, 1 - (double)i / tone);
                writer.Write((short)(Math.Sin(2 * Math.PI * frequency * i / rate) * amplitude * envelope));
            }
            for (var i = 0; i < silence; i++) writer.Write((short)0);
        }
        // ToArray runs before the using declarations dispose the writer and stream.
        return stream.ToArray();
    }

    void DisposePlayback()
    {
        // The player is stopped before the reader and stream it reads from are disposed.
        _player?.Stop(); _player?.Dispose(); _reader?.Dispose(); _stream?.Dispose();
        _player = null; _reader = null; _stream = null;
    }
    public void Dispose() { lock (_gate) DisposePlayback(); }
}
