namespace SelroZo.DesktopRecorder;

/// <summary>The fonts and colours shared by the whole window.</summary>
public static class UiTheme
{
    private const string FontFamily = "Tahoma";

    public static readonly Color WindowBackground = ColorTranslator.FromHtml("#F4F3FA");
    public static readonly Color Brand = ColorTranslator.FromHtml("#5B4BDB");
    public static readonly Color Accent = ColorTranslator.FromHtml("#14B8A6");
    public static readonly Color Surface = Color.White;
    public static readonly Color TextPrimary = ColorTranslator.FromHtml("#1F2937");
    public static readonly Color TextMuted = ColorTranslator.FromHtml("#6B7280");
    public static readonly Color Danger = ColorTranslator.FromHtml("#DC2626");
    public static readonly Color Success = ColorTranslator.FromHtml("#16A34A");
    public static readonly Color Warning = ColorTranslator.FromHtml("#D97706");

    public static Font Base(float size, FontStyle style = FontStyle.Regular) => new(FontFamily, size, style);

    public static Font Heading(float size) => new(FontFamily, size, FontStyle.Bold);
}
