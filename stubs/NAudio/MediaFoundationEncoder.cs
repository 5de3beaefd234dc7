// STAND-IN for NAudio.Wasapi's MediaFoundationEncoder (Windows Media Foundation's AAC encoder), compiled
// instead of NAudio.Wasapi on non-Windows builds. It hands the 16-bit PCM to Debian's ffmpeg, which writes
// real AAC in an MP4 container.
using System.Diagnostics;

namespace NAudio.Wave;

public class MediaFoundationEncoder
{
    public static void EncodeToAac(IWaveProvider inputProvider, string outputFile, int desiredBitRate = 192000)
    {
        var format = inputProvider.WaveFormat;
        var startInfo = new ProcessStartInfo("ffmpeg",
            $"-hide_banner -loglevel error -y -f s16le -ar {format.SampleRate} -ac {format.Channels} -i - -c:a aac -b:a {desiredBitRate} -f mp4 \"{outputFile}\"")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardError = true
        };
        using var ffmpeg = Process.Start(startInfo)!;
        var errors = ffmpeg.StandardError.ReadToEndAsync();
        var buffer = new byte[format.AverageBytesPerSecond];
        int read;
        while ((read = inputProvider.Read(buffer, 0, buffer.Length)) > 0)
        {
            ffmpeg.StandardInput.BaseStream.Write(buffer, 0, read);
        }

        ffmpeg.StandardInput.Close();
        ffmpeg.WaitForExit();
        if (ffmpeg.ExitCode != 0)
        {
            throw new InvalidOperationException("ffmpeg: " + errors.Result);
        }
    }
}
