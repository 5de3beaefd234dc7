/*
 * Runs the recorder's main window. A phone and one-time-code sign-in stores a token on the shared
 * ApiClient and then shows the recording panel. When a recording stops, the system-audio WAV is
 * either resampled into the local transcription queue or encoded into the upload queue, based on a
 * checkbox or a server switch read before recording starts. Local transcripts go on to a
 * submission queue, and uploaded sessions are polled every five seconds. Queue and recorder events
 * reach the UI through BeginInvoke and are dropped until the window handle exists.
 */
using System.Drawing.Drawing2D;
using System.Text;
using System.Text.Json;
using SelroZo.DesktopRecorder.Controls;

namespace SelroZo.DesktopRecorder;

public class Form1 : Form
{
    /// <summary>
    /// One client serves the whole form: the token set after sign-in on this instance is also seen
    /// by the uploader and the transcript submission queue built from it in the constructor.
    /// </summary>
    private readonly ApiClient _api = new();
    private readonly ChunkedUploader _uploader;
    private readonly PendingUploadQueue _uploadQueue;
    private readonly LocalTranscriber _localTranscriber = new();
    private readonly LocalTranscriptionQueue _localQueue;
    private readonly PendingTranscriptSubmissionQueue _transcriptSubmissionQueue;
    /// <summary>
    /// Each new recording is written under this temp folder; the file path is returned by
    /// SystemAudioRecorder.Start.
    /// </summary>
    private readonly string _recordingsDir = Path.Combine(Path.GetTempPath(), "selrozo-recordings");

    /// <summary>
    /// A new recorder is created for every recording, so this field always refers to the most
    /// recent one.
    /// </summary>
    private SystemAudioRecorder? _recorder;
    /// <summary>
    /// Set when recording starts and read by StopRecording, which copies it before handing work to
    /// a background task.
    /// </summary>
    private string? _currentFilePath;
    private bool _isRecording;
    /// <summary>
    /// Reset and re-read from the server on every start, so a forced-local decision applies only to
    /// the recording it was made for.
    /// </summary>
    private bool _forceLocalForCurrentRecording;

    /// <summary>
    /// These controls are created in BuildUi rather than declared initialisers, hence the
    /// null-forgiving defaults; they are non-null once the constructor has called BuildUi.
    /// </summary>
    private TextBox _phoneBox = null!;
    private RoundedButton _requestOtpButton = null!;
    private TextBox _otpBox = null!;
    private RoundedButton _verifyOtpButton = null!;
    private Label _loginStatusLabel = null!;
    private Panel _loginPanel = null!;
    private TableLayoutPanel _recordPanel = null!;
    private TextBox _titleBox = null!;
    private CheckBox _localModeCheckbox = null!;
    private RoundedButton _startStopButton = null!;
    private ModernProgressBar _levelMeter = null!;
    private Label _statusLabel = null!;
    private ModernProgressBar _uploadProgressBar = null!;
    private Label _queueStatusLabel = null!;
    private Label _uploadQueueStatusLabel = null!;
    private Label _transcriptSubmissionQueueStatusLabel = null!;
    private Label _globalOfflineBanner = null!;
    private TextBox _transcriptBox = null!;

    /// <summary>
    /// Only holds the container created in InitializeComponent, which Dispose releases.
    /// </summary>
    private System.ComponentModel.IContainer? components;

    /// <summary>
    /// Order matters here: the queues need _api, and BuildUi must create the labels and text boxes
    /// before the Wire methods attach handlers that write to them.
    /// </summary>
    public Form1()
    {
        InitializeComponent();
        _uploader = new ChunkedUploader(_api);
        _uploadQueue = new PendingUploadQueue(_uploader);
        _localQueue = new LocalTranscriptionQueue(_localTranscriber);
        _transcriptSubmissionQueue = new PendingTranscriptSubmissionQueue(_api);
        BuildUi();
        WireLocalQueueEvents();
        WireUploadQueueEvents();
        WireTranscriptSubmissionQueueEvents();

        // Pending work is reloaded in Load rather than in the constructor because the window
        // handle exists by then, so count and status events raised while loading pass the
        // IsHandleCreated checks and are not dropped.
        Load += (_, _) =>
        {
            _localQueue.LoadPendingFromDisk();
            _uploadQueue.LoadPendingFromDisk();
            _transcriptSubmissionQueue.LoadPendingFromDisk();
        };
    }

    /// <summary>
    /// Subscribes the UI to the transcript submission queue: its count gets its own label, and its
    /// status messages share _statusLabel with the other queues, so whichever queue reports last is
    /// what the user sees.
    /// </summary>
    private void WireTranscriptSubmissionQueueEvents()
    {
        _transcriptSubmissionQueue.QueueCountChanged += count =>
        {
            if (!IsHandleCreated)
            {
                return;
            }

            // BeginInvoke runs the label update on the UI thread whichever thread raised the
            // event; an empty string hides the line when nothing is waiting.
            BeginInvoke(() =>
            {
                // A separate indicator from the "pending upload" queue label:
                // this one counts transcripts waiting to be sent to the server.
                _transcriptSubmissionQueueStatusLabel.Text = count > 0
                    ? $"در صف ارسال متن به سرور: {count} کلاس منتظر است"
                    : "";
            });
        };

        _transcriptSubmissionQueue.StatusChanged += status =>
        {
            if (!IsHandleCreated)
            {
                return;
            }

            BeginInvoke(() => _statusLabel.Text = status);
        };

        // The second handler argument is ignored; only the title is echoed into the transcript box
        // as a confirmation line.
        _transcriptSubmissionQueue.ItemSubmitted += (title, _) =>
        {
            if (!IsHandleCreated)
            {
                return;
            }

            BeginInvoke(() =>
            {
                _transcriptBox.AppendText($"(متن «{title}» برای خلاصه/آزمون به سایت ارسال شد - در «کلاس‌های من» در دسترس خواهد بود.)\r\n\r\n");
            });
        };
    }

    /// <summary>
    /// Subscribes the UI to the upload queue: pending count, shared status text, progress bar
    /// visibility and value, and the start of server-side status polling for each uploaded session.
    /// </summary>
    private void WireUploadQueueEvents()
    {
        _uploadQueue.QueueCountChanged += count =>
        {
            if (!IsHandleCreated)
            {
                return;
            }

            BeginInvoke(() =>
                _uploadQueueStatusLabel.Text = count > 0 ? $"در صف آپلود: {count} ضبط منتظر است" : "");
        };

        _uploadQueue.StatusChanged += status =>
        {
            if (!IsHandleCreated)
            {
                return;
            }

            BeginInvoke(() => _statusLabel.Text = status);
        };

        // Polling starts directly from the handler without awaiting it, so every uploaded session
        // gets its own independent polling loop.
        _uploadQueue.ItemUploaded += sessionId =>
        {
            if (!IsHandleCreated)
            {
                return;
            }

            BeginInvoke(() => _statusLabel.Text = "آپلود تمام شد. در حال تبدیل به متن...");
            _ = PollStatusAsync(sessionId);
        };

        _uploadQueue.UploadingChanged += uploading =>
        {
            if (!IsHandleCreated)
            {
                return;
            }

            // The bar is shown only while an upload is in progress and is reset to zero when it
            // ends, so the next upload does not briefly show the previous percentage.
            BeginInvoke(() =>
            {
                _uploadProgressBar.Visible = uploading;
                if (!uploading)
                {
                    _uploadProgressBar.SetValue(0);
                }
            });
        };

        _uploadQueue.UploadProgressChanged += (done, total) =>
        {
            if (!IsHandleCreated)
            {
                return;
            }

            // Converts chunk counts to a percentage, e.g. 3 of 12 chunks gives 3 * 100.0 / 12 =
            // 25.
            BeginInvoke(() =>
                _uploadProgressBar.SetValue((int)(done * 100.0 / total)));
        };
    }

    /// <summary>
    /// Subscribes the UI to the local transcription queue and chains each finished transcript into
    /// the submission queue.
    /// </summary>
    private void WireLocalQueueEvents()
    {
        _localQueue.QueueCountChanged += count =>
        {
            if (!IsHandleCreated)
            {
                return;
            }

            BeginInvoke(() =>
                _queueStatusLabel.Text = count > 0 ? $"در صف رونویسی محلی: {count} کلاس منتظر است" : "");
        };

        _localQueue.StatusChanged += status =>
        {
            if (!IsHandleCreated)
            {
                return;
            }

            BeginInvoke(() => _statusLabel.Text = status);
        };

        // The handle check also covers the enqueue below, so a transcript that completes while
        // there is no window handle is not passed to the submission queue.
        _localQueue.ItemCompleted += (title, segments) =>
        {
            if (!IsHandleCreated)
            {
                return;
            }

            // Segment texts are joined with single spaces for display; the timestamped segments
            // themselves are what get enqueued.
            var flatText = string.Join(" ", segments.Select(s => s.Text));
            BeginInvoke(() =>
                _transcriptBox.AppendText($"=== {title} ===\r\n{flatText}\r\n\r\n"));
            // Hand the structured (timestamped) transcript off to the retry
            // queue so it gets POSTed to the website once the network is available.
            _transcriptSubmissionQueue.Enqueue(title, segments);
        };

        _localQueue.ItemFailed += (title, error) =>
        {
            if (!IsHandleCreated)
            {
                return;
            }

            BeginInvoke(() =>
                _transcriptBox.AppendText($"=== {title} (خطا) ===\r\n{error}\r\n\r\n"));
        };
    }

    /// <summary>
    /// Builds the whole window. Right-to-left layout is applied to the form so child controls
    /// mirror for the Persian text.
    /// </summary>
    private void BuildUi()
    {
        Text = "استادیار - ضبط کلاس (دسکتاپ)";
        ClientSize = new Size(520, 700);
        MinimumSize = new Size(480, 560);
        RightToLeft = RightToLeft.Yes;
        RightToLeftLayout = true;
        Font = UiTheme.Base(10f);
        BackColor = UiTheme.WindowBackground;
        TryLoadAppIcon();

        Controls.Add(BuildHeader());

        var body = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.WindowBackground, Padding = new Padding(20) };
        Controls.Add(body);
        // BringToFront puts the body first in z-order, so it is docked last and fills whatever
        // space remains below the header.
        body.BringToFront();

        BuildLoginPanel();
        BuildRecordPanel();

        // Both panels fill the body and only one is visible at a time: the record panel starts
        // hidden and OnVerifyOtpAsync swaps the two.
        body.Controls.Add(_recordPanel);
        body.Controls.Add(_loginPanel);
    }

    private void TryLoadAppIcon()
    {
        try
        {
            // The icon is read from an embedded resource; a missing resource returns null and any
            // other failure is caught, leaving the default icon in both cases.
            using var stream = typeof(Form1).Assembly.GetManifestResourceStream("SelroZo.DesktopRecorder.app.ico");
            if (stream != null)
            {
                Icon = new Icon(stream);
            }
        }
        catch
        {
            // Fall back to the default window icon.
        }
    }

    private static Panel BuildHeader()
    {
        var header = new Panel { Dock = DockStyle.Top, Height = 72, BackColor = UiTheme.Brand };

        var title = new Label
        {
            Text = "استادیار",
            Font = UiTheme.Heading(17f),
            ForeColor = Color.White,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter,
            Dock = DockStyle.Top,
            Height = 42
        };

        var subtitle = new Label
        {
            Text = "ضبط و رونویسی خودکار کلاس آنلاین",
            Font = UiTheme.Base(9f),
            ForeColor = ColorTranslator.FromHtml("#E8E4FF"),
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter,
            Dock = DockStyle.Top,
            Height = 24
        };

        // With Dock Top, the control added last is docked first, so the title added after the
        // subtitle ends up above it.
        header.Controls.Add(subtitle);
        header.Controls.Add(title);
        return header;
    }

    private static Label CreateFieldLabel(string text) => new()
    {
        Text = text,
        AutoSize = true,
        ForeColor = UiTheme.TextMuted,
        Font = UiTheme.Base(9f),
        Margin = new Padding(2, 0, 2, 4)
    };

    /// <summary>
    /// Appends one auto-sized row and places the control in it, e.g. on an empty layout RowCount
    /// goes from 0 to 1 and the control lands in row 0.
    /// </summary>
    private static void AddRow(TableLayoutPanel layout, Control control)
    {
        layout.RowCount++;
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(control, 0, layout.RowCount - 1);
    }

    /// <summary>
    /// The code box and sign-in button start disabled; OnRequestOtpAsync enables them only after
    /// the server accepts a code request.
    /// </summary>
    private void BuildLoginPanel()
    {
        _loginPanel = new Panel { Dock = DockStyle.Fill };

        var card = new RoundedPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(24), CornerRadius = 14 };
        var layout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

        AddRow(layout, new Label
        {
            Text = "ورود به حساب",
            Font = UiTheme.Heading(13f),
            ForeColor = UiTheme.TextPrimary,
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 18)
        });

        AddRow(layout, CreateFieldLabel("شماره موبایل"));

        var phoneRow = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Margin = new Padding(0, 0, 0, 16) };
        phoneRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        // The button column is fixed at 118 pixels and the input takes the rest of the width.
        phoneRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 118f));
        var phoneFrame = new InputFieldFrame { Dock = DockStyle.Fill, Height = 40, Margin = new Padding(0, 0, 8, 0) };
        _phoneBox = phoneFrame.CreateTextBox(false);
        _requestOtpButton = new RoundedButton { Text = "دریافت کد", Dock = DockStyle.Fill, Height = 40 };
        _requestOtpButton.Click += async (_, _) => await OnRequestOtpAsync();
        phoneRow.Controls.Add(phoneFrame, 0, 0);
        phoneRow.Controls.Add(_requestOtpButton, 1, 0);
        AddRow(layout, phoneRow);

        AddRow(layout, CreateFieldLabel("کد تایید"));

        var otpRow = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Margin = new Padding(0, 0, 0, 14) };
        otpRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        otpRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 118f));
        var otpFrame = new InputFieldFrame { Dock = DockStyle.Fill, Height = 40, Margin = new Padding(0, 0, 8, 0) };
        _otpBox = otpFrame.CreateTextBox(false);
        _otpBox.Enabled = false;
        _verifyOtpButton = new RoundedButton { Text = "ورود", Dock = DockStyle.Fill, Height = 40, Enabled = false };
        _verifyOtpButton.Click += async (_, _) => await OnVerifyOtpAsync();
        otpRow.Controls.Add(otpFrame, 0, 0);
        otpRow.Controls.Add(_verifyOtpButton, 1, 0);
        AddRow(layout, otpRow);

        _loginStatusLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(420, 0),
            ForeColor = UiTheme.Danger,
            Font = UiTheme.Base(9.5f)
        };
        AddRow(layout, _loginStatusLabel);

        card.Controls.Add(layout);
        _loginPanel.Controls.Add(card);
    }

    /// <summary>
    /// Three rows: the offline banner and the control card size to their content, and the
    /// transcript card takes all remaining height.
    /// </summary>
    private void BuildRecordPanel()
    {
        _recordPanel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            Visible = false
        };
        _recordPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        _recordPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _recordPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _recordPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        _recordPanel.RowCount = 3;

        // Hidden by default; OnStartStopClickedAsync shows it only when the server reports that
        // local mode is forced.
        _globalOfflineBanner = new Label
        {
            Dock = DockStyle.Top,
            AutoSize = false,
            Height = 56,
            Visible = false,
            BackColor = ColorTranslator.FromHtml("#FFF4E5"),
            ForeColor = ColorTranslator.FromHtml("#92400E"),
            Font = UiTheme.Base(9, FontStyle.Bold),
            Padding = new Padding(12, 8, 12, 8),
            Margin = new Padding(0, 0, 0, 16)
        };
        _recordPanel.Controls.Add(_globalOfflineBanner, 0, 0);

        var controlCard = new RoundedPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(24), CornerRadius = 14, Margin = new Padding(0, 0, 0, 16) };
        var layout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

        AddRow(layout, CreateFieldLabel("عنوان جلسه"));
        var titleFrame = new InputFieldFrame { Dock = DockStyle.Top, Height = 40, Margin = new Padding(0, 0, 0, 14) };
        _titleBox = titleFrame.CreateTextBox(false);
        AddRow(layout, titleFrame);

        _localModeCheckbox = new CheckBox
        {
            Text = "رونویسی محلی روی همین کامپیوتر (رایگان، بدون نیاز به اعتبار سرور)",
            AutoSize = true,
            MaximumSize = new Size(420, 0),
            Margin = new Padding(0, 0, 0, 18),
            Font = UiTheme.Base(9f)
        };
        AddRow(layout, _localModeCheckbox);

        _startStopButton = new RoundedButton
        {
            Text = "شروع ضبط",
            Dock = DockStyle.Top,
            Height = 52,
            Font = UiTheme.Base(12.5f, FontStyle.Bold),
            Margin = new Padding(0, 0, 0, 20)
        };
        _startStopButton.Click += async (_, _) => await OnStartStopClickedAsync();
        AddRow(layout, _startStopButton);

        AddRow(layout, CreateFieldLabel("سطح صدای سیستم"));
        _levelMeter = new ModernProgressBar
        {
            Dock = DockStyle.Top,
            Height = 10,
            Margin = new Padding(0, 2, 0, 18),
            BarColor = UiTheme.Accent
        };
        AddRow(layout, _levelMeter);

        _statusLabel = new Label
        {
            Text = "آماده",
            AutoSize = true,
            Font = UiTheme.Base(10f, FontStyle.Bold),
            ForeColor = UiTheme.TextPrimary,
            Margin = new Padding(0, 0, 0, 6)
        };
        AddRow(layout, _statusLabel);

        _queueStatusLabel = new Label
        {
            AutoSize = true,
            ForeColor = UiTheme.Warning,
            Font = UiTheme.Base(9f),
            Margin = new Padding(0, 0, 0, 4)
        };
        AddRow(layout, _queueStatusLabel);

        _uploadQueueStatusLabel = new Label
        {
            AutoSize = true,
            ForeColor = UiTheme.Warning,
            Font = UiTheme.Base(9f),
            Margin = new Padding(0, 0, 0, 4)
        };
        AddRow(layout, _uploadQueueStatusLabel);

        _transcriptSubmissionQueueStatusLabel = new Label
        {
            AutoSize = true,
            ForeColor = UiTheme.Warning,
            Font = UiTheme.Base(9f),
            Margin = new Padding(0, 0, 0, 10)
        };
        AddRow(layout, _transcriptSubmissionQueueStatusLabel);

        _uploadProgressBar = new ModernProgressBar
        {
            Dock = DockStyle.Top,
            Height = 8,
            Visible = false,
            BarColor = UiTheme.Brand
        };
        AddRow(layout, _uploadProgressBar);

        controlCard.Controls.Add(layout);
        _recordPanel.Controls.Add(controlCard, 0, 1);

        var transcriptCard = new RoundedPanel { Dock = DockStyle.Fill, Padding = new Padding(24), CornerRadius = 14 };
        var transcriptLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
        transcriptLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        transcriptLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        transcriptLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

        var transcriptLabel = new Label
        {
            Text = "نتیجه\u200cی رونویسی",
            AutoSize = true,
            Font = UiTheme.Heading(11f),
            ForeColor = UiTheme.TextPrimary,
            Margin = new Padding(0, 0, 0, 10)
        };
        transcriptLayout.Controls.Add(transcriptLabel, 0, 0);

        _transcriptBox = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.None,
            Font = UiTheme.Base(9.5f),
            ForeColor = UiTheme.TextPrimary,
            BackColor = UiTheme.Surface
        };
        transcriptLayout.Controls.Add(_transcriptBox, 0, 1);

        transcriptCard.Controls.Add(transcriptLayout);
        _recordPanel.Controls.Add(transcriptCard, 0, 2);
    }

    /// <summary>
    /// A blank or whitespace-only phone number is rejected before any request is made. The button
    /// is disabled during the call so it cannot be pressed again, and it is re-enabled whether or
    /// not the call succeeds.
    /// </summary>
    private async Task OnRequestOtpAsync()
    {
        var phone = _phoneBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(phone))
        {
            _loginStatusLabel.ForeColor = UiTheme.Danger;
            _loginStatusLabel.Text = "شماره موبایل را وارد کن.";
            return;
        }

        _requestOtpButton.Enabled = false;
        // The label keeps the danger colour for progress and error text; it switches to the
        // success colour only after a successful request.
        _loginStatusLabel.ForeColor = UiTheme.Danger;
        _loginStatusLabel.Text = "در حال ارسال...";

        var result = await _api.RequestOtpAsync(phone);
        _requestOtpButton.Enabled = true;

        if (!result.Success)
        {
            _loginStatusLabel.Text = result.Error ?? "خطا در ارسال کد.";
            return;
        }

        _otpBox.Enabled = true;
        _verifyOtpButton.Enabled = true;
        _loginStatusLabel.ForeColor = UiTheme.Success;
        _loginStatusLabel.Text = "کد ارسال شد. آن را وارد کن.";
    }

    /// <summary>
    /// The phone number is read again from the box at this point, so an edit made after requesting
    /// the code is the number that gets verified.
    /// </summary>
    private async Task OnVerifyOtpAsync()
    {
        var phone = _phoneBox.Text.Trim();
        var otp = _otpBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(otp))
        {
            _loginStatusLabel.ForeColor = UiTheme.Danger;
            _loginStatusLabel.Text = "کد تایید را وارد کن.";
            return;
        }

        _verifyOtpButton.Enabled = false;
        _loginStatusLabel.ForeColor = UiTheme.Danger;
        _loginStatusLabel.Text = "در حال بررسی کد...";

        var result = await _api.VerifyOtpAsync(phone, otp);
        _verifyOtpButton.Enabled = true;

        // A success without a body is treated like a failure, because the token has to be read
        // from the body.
        if (!result.Success || !result.Body.HasValue)
        {
            _loginStatusLabel.Text = result.Error ?? "کد اشتباه است.";
            return;
        }

        // From here on, every request made through _api carries this token. The login panel is
        // then replaced by the recording panel.
        _api.Token = result.Body.Value.GetProperty("token").GetString();
        _loginPanel.Visible = false;
        _recordPanel.Visible = true;
    }

    /// <summary>
    /// The same button toggles recording: it stops when a recording is running, and otherwise
    /// checks the server status before starting a new one.
    /// </summary>
    private async Task OnStartStopClickedAsync()
    {
        if (_isRecording)
        {
            StopRecording();
        }
        else
        {
            // Discover whether the admin has flipped the global offline-mode
            // switch before deciding where this recording should be transcribed.
            _startStopButton.Enabled = false;
            // The flag and banner are reset first, so a forced-local state from the previous
            // recording never carries over.
            _forceLocalForCurrentRecording = false;
            _globalOfflineBanner.Visible = false;
            try
            {
                var statusResult = await _api.GetSystemStatusAsync();
                if (statusResult.Success && statusResult.Body.HasValue)
                {
                    // Local mode is forced only when forceLocalMode is present and true; the
                    // server's message, if there is one, replaces the default banner text.
                    if (statusResult.Body.Value.TryGetProperty("forceLocalMode", out var forceProp) && forceProp.GetBoolean())
                    {
                        _forceLocalForCurrentRecording = true;
                        var banner = statusResult.Body.Value.TryGetProperty("message", out var msgProp) ? msgProp.GetString() : null;
                        _globalOfflineBanner.Text = "⚠️ " + (banner ?? "دسترسی به سرویس ابری رونویسی موقتاً قطع است - رونویسی محلی انجام می‌شود.");
                        _globalOfflineBanner.Visible = true;
                    }
                }
            }
            catch
            {
                // A network failure while checking the status just means the
                // global offline switch is not picked up this time.
            }
            finally
            {
                // Disabling the button during the status request stops a second click from
                // starting two recordings.
                _startStopButton.Enabled = true;
            }

            StartRecording();
        }
    }

    /// <summary>
    /// Level events from the recorder are marshalled to the UI thread and scaled into the meter's
    /// 0-100 range.
    /// </summary>
    private void StartRecording()
    {
        _recorder = new SystemAudioRecorder();
        _recorder.LevelUpdated += rms =>
        {
            if (!IsHandleCreated)
            {
                return;
            }

            // RMS is scaled by 400 and capped, e.g. 0.1 gives 40 and 0.3 gives 120, which is shown
            // as 100.
            BeginInvoke(() => _levelMeter.SetValue(Math.Min(100, (int)(rms * 400f))));
        };

        _currentFilePath = _recorder.Start(_recordingsDir);
        _isRecording = true;
        _startStopButton.Text = "پایان ضبط";
        _startStopButton.SetBaseColor(UiTheme.Danger);
        _statusLabel.Text = $"در حال ضبط از ساعت {DateTime.Now:HH:mm}...";
        // The transcript box is cleared at each start, so it shows only output that arrives after
        // this recording began.
        _transcriptBox.Text = "";
    }

    /// <summary>
    /// Stopping resets the button and meter and then hands the file to one of two pipelines on a
    /// background task. The button stays disabled until that hand-off re-enables it.
    /// </summary>
    private void StopRecording()
    {
        _recorder?.Stop();
        _isRecording = false;
        _startStopButton.Text = "شروع ضبط";
        _startStopButton.SetBaseColor(UiTheme.Brand);
        _startStopButton.Enabled = false;
        _levelMeter.SetValue(0);
        _statusLabel.Text = "در حال آماده‌سازی فایل...";

        // The file path, title and transcription mode are captured on the UI thread before the
        // background work starts, so later edits to the title box or checkbox, or a new recording,
        // do not affect this one.
        var filePath = _currentFilePath;
        // An empty title falls back to a date-stamped one formatted yyyy-MM-dd HH:mm.
        var title = string.IsNullOrWhiteSpace(_titleBox.Text) ? $"کلاس {DateTime.Now:yyyy-MM-dd HH:mm}" : _titleBox.Text.Trim();
        // Either the server switch or the user's checkbox is enough to send this recording to
        // local transcription.
        var useLocalTranscription = _forceLocalForCurrentRecording || _localModeCheckbox.Checked;

        _ = Task.Run(async () =>
        {
            // Give the OS a moment to finish flushing the WAV file handle.
            await Task.Delay(500);

            if (filePath == null)
            {
                return;
            }

            if (useLocalTranscription)
            {
                await HandOffToLocalQueueAsync(filePath, title);
            }
            else
            {
                await CompressAndUploadRecordingAsync(filePath, title);
            }
        });
    }

    /// <summary>
    /// Resampling runs on the thread pool. Status and button updates go through BeginInvoke because
    /// this method runs on the task started in StopRecording.
    /// </summary>
    private async Task HandOffToLocalQueueAsync(string wavPath, string title)
    {
        try
        {
            BeginInvoke(() => _statusLabel.Text = "در حال آماده‌سازی صدا برای رونویسی محلی...");

            // The local queue receives the path of the 16 kHz mono copy that this call returns.
            var resampledWav = await Task.Run(() => SystemAudioRecorder.ResampleTo16kMonoWav(wavPath));

            _localQueue.Enqueue(resampledWav, title);
            // The original WAV is deleted only once its resampled copy is queued; after a failure
            // it stays on disk. Only the resampled copy reaches the local queue.
            try { File.Delete(wavPath); } catch { }
            BeginInvoke(() => _statusLabel.Text = "به صف رونویسی محلی اضافه شد.");
        }
        catch (Exception ex)
        {
            BeginInvoke(() => _statusLabel.Text = "خطا در آماده‌سازی صدا: " + ex.Message);
        }
        finally
        {
            // The finally block re-enables the start button after both success and failure, so a
            // failed hand-off does not lock the user out of recording.
            BeginInvoke(() => _startStopButton.Enabled = true);
        }
    }

    /// <summary>
    /// Encodes the WAV and enqueues the result for upload. The button is re-enabled on the
    /// encoding-failure path and after the enqueue; polling for the transcript starts later, from
    /// the queue's ItemUploaded event.
    /// </summary>
    private async Task CompressAndUploadRecordingAsync(string wavPath, string title)
    {
        BeginInvoke(() => _statusLabel.Text = "در حال فشرده‌سازی فایل صوتی...");

        string encodedPath;
        try
        {
            // Only the encoding step is inside the try; the delete and enqueue below are outside
            // it.
            encodedPath = await Task.Run(() => SystemAudioRecorder.EncodeToAac(wavPath, 64000));
        }
        catch (Exception ex)
        {
            BeginInvoke(() =>
            {
                _startStopButton.Enabled = true;
                _statusLabel.Text = "خطا در فشرده‌سازی فایل صوتی: " + ex.Message;
            });
            return;
        }

        // The raw WAV is removed only once it is encoded. After an encoding failure the recording's
        // audio stays on disk.
        try { File.Delete(wavPath); } catch { }

        // Hand off to the queue immediately - the send+transcribe pipeline is
        // then shared by live-recordings and queued pending ones alike, so an
        // outage doesn't have to block the next recording from starting.
        _uploadQueue.Enqueue(encodedPath, title);
        BeginInvoke(() =>
        {
            _statusLabel.Text = "به صف آپلود اضافه شد...";
            _startStopButton.Enabled = true;
        });
    }

    /// <summary>
    /// Polls the session status every five seconds. It stops on Completed or Failed, and also on
    /// the first request that fails or returns no body, with no retry.
    /// </summary>
    private async Task PollStatusAsync(int sessionId)
    {
        while (true)
        {
            var result = await _api.GetStatusAsync(sessionId);

            if (!result.Success || !result.Body.HasValue)
            {
                BeginInvoke(() => _statusLabel.Text = "خطا در دریافت وضعیت رونویسی.");
                return;
            }

            var body = result.Body.Value;
            var status = body.GetProperty("status").GetString();

            // On completion the whole transcript box is replaced rather than appended to; a
            // missing transcript leaves it empty.
            if (status == "Completed")
            {
                var transcript = body.TryGetProperty("transcript", out var t) ? t.GetString() : null;
                BeginInvoke(() =>
                {
                    _statusLabel.Text = "رونویسی کامل شد.";
                    _transcriptBox.Text = transcript ?? "";
                });
                return;
            }

            if (status == "Failed")
            {
                var error = body.TryGetProperty("errorMessage", out var e) ? e.GetString() : null;
                BeginInvoke(() => _statusLabel.Text = "رونویسی با خطا متوقف شد: " + error);
                return;
            }

            // Missing counts become zero, and totalSegments also becomes zero when it is not a
            // number, e.g. null, so progress can read 3 of 0 until the server knows the total.
            var processed = body.TryGetProperty("processedSegments", out var p) ? p.GetInt32() : 0;
            var totalSegments = body.TryGetProperty("totalSegments", out var ts) && ts.ValueKind == JsonValueKind.Number
                ? ts.GetInt32()
                : 0;

            BeginInvoke(() => _statusLabel.Text = $"در حال رونویسی... ({processed} از {totalSegments} قطعه)");

            // The five-second wait comes after each status report, so the first check happens
            // immediately after the upload finishes.
            await Task.Delay(5000);
        }
    }

    /// <summary>
    /// Releases the component container when the form is disposed, then lets the base Form dispose
    /// its controls.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Creates the container that Dispose releases and sets font-based scaling; all visible
    /// controls are built separately in BuildUi.
    /// </summary>
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        AutoScaleMode = AutoScaleMode.Font;
    }
}
