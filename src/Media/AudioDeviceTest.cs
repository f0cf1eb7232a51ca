/*
 * Plays either the chosen microphone back through the chosen speaker or a steady test tone, so a
 * user can hear whether the devices work. The constructor starts playback at once, and Dispose
 * stops it. If playback or recording stops with an exception, the failed callback is called.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace SyroTro.Native.Media;

/// <summary>
/// Audible microphone check for settings UI. Microphone capture is discarded when disposed.
/// </summary>
internal sealed class AudioDeviceTest : IDisposable
{
    private readonly WaveOutEvent _output;
    private WaveInEvent? _input;

    public AudioDeviceTest(int microphone, int speaker, bool listenToMicrophone,
        Action failed)
    {
        _output = new() { DeviceNumber = speaker, BufferMilliseconds = 43 };
        _output.PlaybackStopped += (_, e) => { if (e.Exception != null) failed(); };
        try
        {
            if (listenToMicrophone)
            {
                var format = new WaveFormat(48_000, 16, 1);
                // Holds up to 240 ms of 48 kHz 16-bit mono audio, which is 23,040 bytes. When
                // output falls behind, new samples are dropped instead of throwing.
                var buffer = new BufferedWaveProvider(format, TimeSpan.FromMilliseconds(240))
                { DiscardOnBufferOverflow = true };
                _input = new() { DeviceNumber = microphone, WaveFormat = format, BufferMilliseconds = 20 };
                _input.DataAvailable += (_, e) => buffer.AddSamples(e.Buffer, 0, e.BytesRecorded);
                _input.RecordingStopped += (_, e) => { if (e.Exception != null) failed(); };
                _output.Init(buffer);
                _output.Volume = 0.4f;
                _input.StartRecording();
            }
            else
            {
                var tone = new SignalGenerator(48_000, 1)
                { Frequency = 440, Gain = 0.12 };
                _output.Init(tone.ToWaveProvider());
            }
            _output.Play();
        }
        catch { Dispose(); throw; }
    }

    public void Dispose()
    {
        // The finally still releases the speaker when releasing the microphone throws.
        try { _input?.Dispose(); } finally { _output.Dispose(); }
    }
}
