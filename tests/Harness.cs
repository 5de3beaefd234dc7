/*
 * Sets up what every UI test shares: a static constructor, run once, makes sure a model file
 * exists (building it with a Python script if needed), writes a three-second tone WAV and points
 * SELROZO_LOOPBACK_WAV at it, starts one STA thread running a Windows Forms message loop, and
 * launches the test server. Tests reach forms only through Harness.Ui, which runs each call on
 * that thread. App wraps one Form1, reading its private controls by reflection and pressing its
 * buttons. Every wait polls through WaitUntil until a deadline.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelroZo.DesktopRecorder.Tests;

/// <summary>Starts the stand-in website, the tiny model, the stand-in device's sound and one UI thread for the run.</summary>
internal static class Harness
{
    /// <summary>
    /// Both the server's --urls argument and the HttpClient base use this address, so port 5081
    /// must be free during the run.
    /// </summary>
    public const string BaseUrl = "http://127.0.0.1:5081/";
    /// <summary>
    /// Holds every stdout line of the server, with null lines stored as empty strings, so tests can
    /// check what the server received; it is concurrent because output events arrive on another
    /// thread.
    /// </summary>
    public static readonly ConcurrentQueue<string> ServerLog = new();
    public static readonly string ModelPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "models", "ggml-model.bin");
    private static readonly HttpClient Http = new() { BaseAddress = new Uri(BaseUrl) };
    /// <summary>
    /// Repository root, cut just before the last "/tests/" segment: for /src/repo/tests/bin/Debug/
    /// it becomes /src/repo. With no such segment LastIndexOf gives -1 and Substring throws inside
    /// the type initializer.
    /// </summary>
    private static readonly string Root = AppDomain.CurrentDomain.BaseDirectory.Substring(0, AppDomain.CurrentDomain.BaseDirectory.LastIndexOf("/tests/", StringComparison.Ordinal));
    private static Control _ui = null!;
    private static Process? _server;

    static Harness()
    {
        if (!File.Exists(ModelPath))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ModelPath)!);
            // Blocks until the script exits, so the model file is complete before any test starts.
            Process.Start("python3", $"\"{Root}/stubs/make_tiny_model.py\" \"{ModelPath}\"")!.WaitForExit();
        }

        var tone = Path.Combine(Path.GetTempPath(), "selrozo-test-tone.wav");
        // 16-bit PCM of a 440 Hz sine at gain 0.3, 22050 Hz mono, three seconds long, which is
        // 66150 samples.
        WaveFileWriter.CreateWaveFile16(tone, new SignalGenerator(22050, 1) { Frequency = 440, Gain = 0.3 }.Take(TimeSpan.FromSeconds(3)));
        // Set before any window exists, so every App created later runs with the tone's path in
        // its environment.
        Environment.SetEnvironmentVariable("SELROZO_LOOPBACK_WAV", tone);

        // The thread must not touch Harness's statics before this constructor ends, or it waits on it.
        using var ready = new ManualResetEventSlim();
        Control? ui = null;
        var thread = new Thread(() =>
        {
            ui = new Control();
            // Reading Handle creates the window handle on this thread, which Invoke needs; without
            // a handle, Invoke from another thread throws.
            _ = ui.Handle;
            ready.Set();
            // Runs a loop with no main form until the process ends; IsBackground keeps the thread
            // from holding the process open.
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Returns only once the handle exists, so _ui is usable as soon as it is assigned.
        ready.Wait();
        _ui = ui!;

        StartServer();
        // Kills the server when the test domain unloads, so it does not outlive the run.
        AppDomain.CurrentDomain.DomainUnload += (_, _) => StopServer();
    }

    /// <summary>
    /// Runs action on the UI thread, waits for it and returns its result; void work is written as a
    /// lambda that returns a dummy value.
    /// </summary>
    public static T Ui<T>(Func<T> action) => (T)_ui.Invoke(action);

    public static void StartServer()
    {
        var startInfo = new ProcessStartInfo("dotnet", $"\"{Root}/stubs/Server/bin/Debug/net10.0/Server.dll\" --urls {BaseUrl}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        };
        _server = Process.Start(startInfo)!;
        _server.OutputDataReceived += (_, e) => ServerLog.Enqueue(e.Data ?? "");
        _server.BeginOutputReadLine();
        // Any HTTP response, whatever its status code, completes GetAsync and counts as started; a
        // refused connection faults the task, so polling goes on for up to 30 seconds.
        WaitUntil(() => Http.GetAsync("").ContinueWith(t => t.Status == TaskStatus.RanToCompletion).Result, 30, "the stand-in website did not start");
    }

    public static void StopServer()
    {
        // A server that is null or already exited is skipped, so calling this twice does nothing
        // the second time.
        if (_server is { HasExited: false })
        {
            _server.Kill();
            // Waits for the process to end, so the server is really down when the caller goes on.
            _server.WaitForExit();
        }
    }

    /// <summary>
    /// Reads the code the server's stub/sms endpoint reports for phone; GetProperty throws if the
    /// JSON has no "code".
    /// </summary>
    public static string SmsCode(string phone) => JsonDocument.Parse(Http.GetStringAsync("stub/sms/" + phone).Result).RootElement.GetProperty("code").GetString()!;

    public static void Post(string path, string json) =>
        Http.PostAsync(path, new StringContent(json, System.Text.Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();

    /// <summary>
    /// condition is checked first, so a condition that is already true returns at once; otherwise
    /// it is rechecked every 200 ms, and once the deadline passes a TimeoutException carrying what
    /// is thrown.
    /// </summary>
    public static void WaitUntil(Func<bool> condition, int seconds, string what)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
            {
                throw new TimeoutException(what);
            }

            Thread.Sleep(200);
        }
    }
}

/// <summary>One program window, driven through its own controls as a user drives it.</summary>
internal sealed class App : IDisposable
{
    public readonly Form1 Form;

    /// <param name="dataHome">The folder whose queues the window uses; a new one unless an earlier run's is given.</param>
    public App(string? dataHome = null)
    {
        // A new folder for each window keeps its on-disk queues apart from other tests; passing an
        // earlier DataHome reopens that window's queues.
        DataHome = dataHome ?? Path.Combine(Path.GetTempPath(), "selrozo-test-" + Guid.NewGuid().ToString("N"));
        // The variable is process-wide, so it is set again for each App, before its form is built.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        Form = Harness.Ui(() =>
        {
            var form = new Form1();
            form.Show();
            return form;
        });
    }

    public string DataHome { get; }

    /// <summary>
    /// Looks up a private instance field of Form1 by name; a wrong name makes GetField return null,
    /// and GetValue then throws NullReferenceException, while a wrong T throws
    /// InvalidCastException.
    /// </summary>
    public T Field<T>(string name) => (T)typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Form)!;

    public string Text(string control) => Harness.Ui(() => Field<Control>(control).Text);

    public void Type(string control, string text) => Harness.Ui(() => Field<Control>(control).Text = text);

    /// <summary>
    /// PerformClick runs the button's Click handlers on the UI thread before Click returns.
    /// </summary>
    public void Click(string button) => Harness.Ui(() =>
    {
        Field<Button>(button).PerformClick();
        return 0;
    });

    public bool IsVisible(string control) => Harness.Ui(() => Field<Control>(control).Visible);

    /// <summary>
    /// The failure message reads the text again at timeout, so it shows the latest value and not
    /// the first.
    /// </summary>
    public void WaitForText(string control, string expected, int seconds = 30) =>
        Harness.WaitUntil(() => Text(control).Contains(expected), seconds, $"{control} never showed \"{expected}\"; it shows \"{Text(control)}\"");

    public void SignIn(string phone = "09120000000")
    {
        Type("_phoneBox", phone);
        Click("_requestOtpButton");
        WaitForText("_loginStatusLabel", "کد ارسال شد");
        Type("_otpBox", Harness.SmsCode(phone));
        Click("_verifyOtpButton");
        Harness.WaitUntil(() => IsVisible("_recordPanel"), 10, "the record panel did not show");
    }

    /// <summary>Records the stand-in device for two seconds and returns the highest level the meter showed.</summary>
    public int Record(string title, bool local = false)
    {
        Type("_titleBox", title);
        // The checkbox is set directly instead of clicked, so it ends in the requested state
        // whatever it was before.
        Harness.Ui(() => Field<CheckBox>("_localModeCheckbox").Checked = local);
        Click("_startStopButton");
        WaitForText("_startStopButton", "پایان ضبط");
        var meter = Field<Control>("_levelMeter");
        var level = 0;
        for (var i = 0; i < 10; i++)
        {
            Thread.Sleep(200);
            // Reads the meter's private _value on the UI thread; the cast throws unless the field
            // holds an int.
            level = Math.Max(level, Harness.Ui(() => (int)meter.GetType().GetField("_value", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(meter)));
        }

        // The second click stops recording; Record does not wait for any later processing, so
        // callers wait on the transcript themselves.
        Click("_startStopButton");
        return level;
    }

    /// <summary>
    /// Closes only the window; its data folder stays on disk, which OutageTests relies on to reopen
    /// it.
    /// </summary>
    public void Dispose() => Harness.Ui(() =>
    {
        Form.Close();
        return 0;
    });
}
