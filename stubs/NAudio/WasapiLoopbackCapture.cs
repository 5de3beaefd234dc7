// STAND-IN for NAudio.Wasapi's WasapiLoopbackCapture (Windows' WASAPI loopback of the default output
// device), compiled instead of NAudio.Wasapi on non-Windows builds. The "device" plays the WAV file named
// by the SELROZO_LOOPBACK_WAV environment variable in real time, as the device's mix format (48 kHz
// stereo IEEE float), and silence when none is set or after the file ends.
using System.Diagnostics;
using NAudio.Wave.SampleProviders;

namespace NAudio.Wave;

public class WasapiLoopbackCapture : IDisposable
{
    private static readonly TimeSpan Period = TimeSpan.FromMilliseconds(100);
    private volatile bool _stopRequested;

    public event EventHandler<WaveInEventArgs>? DataAvailable;

    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);

    public void StartRecording()
    {
        _stopRequested = false;
        new Thread(CaptureLoop) { IsBackground = true }.Start();
    }

    public void StopRecording() => _stopRequested = true;

    public void Dispose() => _stopRequested = true;

    private void CaptureLoop()
    {
        var path = Environment.GetEnvironmentVariable("SELROZO_LOOPBACK_WAV");
        using var reader = File.Exists(path) ? new WaveFileReader(path) : null;
        ISampleProvider? source = reader?.ToSampleProvider();
        if (source?.WaveFormat.Channels == 1)
        {
            source = new MonoToStereoSampleProvider(source);
        }

        if (source != null && source.WaveFormat.SampleRate != WaveFormat.SampleRate)
        {
            source = new WdlResamplingSampleProvider(source, WaveFormat.SampleRate);
        }

        var samples = new float[WaveFormat.SampleRate * WaveFormat.Channels / 10];
        var buffer = new byte[samples.Length * 4];
        var clock = Stopwatch.StartNew();
        var captured = TimeSpan.Zero;
        while (!_stopRequested)
        {
            if (clock.Elapsed < captured + Period)
            {
                Thread.Sleep(10);
                continue;
            }

            var read = source?.Read(samples, 0, samples.Length) ?? 0;
            Array.Clear(samples, read, samples.Length - read);
            Buffer.BlockCopy(samples, 0, buffer, 0, buffer.Length);
            DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, buffer.Length));
            captured += Period;
        }

        RecordingStopped?.Invoke(this, new StoppedEventArgs());
    }
}
