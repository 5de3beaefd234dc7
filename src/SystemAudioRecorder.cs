using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace SelroZo.DesktopRecorder;

/// <summary>Records what the computer plays (WASAPI loopback of the default output) to a WAV file.</summary>
public class SystemAudioRecorder
{
    private WasapiLoopbackCapture? _capture;

    /// <summary>The RMS of each captured buffer, 0 to 1.</summary>
    public event Action<float>? LevelUpdated;

    public string Start(string directory)
    {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, $"recording-{DateTime.Now:yyyyMMdd-HHmmss-fff}.wav");
        var capture = new WasapiLoopbackCapture();
        var writer = new WaveFileWriter(path, capture.WaveFormat);
        capture.DataAvailable += (_, e) =>
        {
            writer.Write(e.Buffer, 0, e.BytesRecorded);
            LevelUpdated?.Invoke(Rms(e.Buffer, e.BytesRecorded));
        };
        // The writer is closed only once the capture thread has stopped, so no buffer is lost.
        capture.RecordingStopped += (_, _) =>
        {
            writer.Dispose();
            capture.Dispose();
        };
        _capture = capture;
        capture.StartRecording();
        return path;
    }

    public void Stop() => _capture?.StopRecording();

    /// <summary>Writes a 16 kHz mono 16-bit copy beside the recording, as Whisper takes it.</summary>
    public static string ResampleTo16kMonoWav(string wavPath)
    {
        var outputPath = Path.Combine(Path.GetDirectoryName(wavPath)!, Path.GetFileNameWithoutExtension(wavPath) + "-16k.wav");
        using var reader = new WaveFileReader(wavPath);
        var samples = reader.ToSampleProvider();
        if (samples.WaveFormat.Channels == 2)
        {
            samples = new StereoToMonoSampleProvider(samples);
        }

        WaveFileWriter.CreateWaveFile16(outputPath, new WdlResamplingSampleProvider(samples, 16000));
        return outputPath;
    }

    /// <summary>Compresses the recording to AAC in an MP4 container beside it.</summary>
    public static string EncodeToAac(string wavPath, int bitRate)
    {
        var outputPath = Path.ChangeExtension(wavPath, ".m4a");
        using var reader = new WaveFileReader(wavPath);
        // Media Foundation's AAC encoder takes 16-bit PCM only; loopback audio is 32-bit float.
        MediaFoundationEncoder.EncodeToAac(new SampleToWaveProvider16(reader.ToSampleProvider()), outputPath, bitRate);
        return outputPath;
    }

    private static float Rms(byte[] buffer, int bytes)
    {
        var count = bytes / 4;
        if (count == 0)
        {
            return 0;
        }

        double sum = 0;
        for (var i = 0; i < count; i++)
        {
            var sample = BitConverter.ToSingle(buffer, i * 4);
            sum += sample * sample;
        }

        return (float)Math.Sqrt(sum / count);
    }
}
