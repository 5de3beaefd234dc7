namespace SelroZo.DesktopRecorder.Controls;

/// <summary>A rounded, bordered frame that holds one borderless text box.</summary>
public class InputFieldFrame : Panel
{
    public InputFieldFrame()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
        BackColor = UiTheme.Surface;
        Padding = new Padding(10, 10, 10, 6);
    }

    public TextBox CreateTextBox(bool password)
    {
        var box = new TextBox
        {
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.None,
            UseSystemPasswordChar = password,
            BackColor = UiTheme.Surface,
            ForeColor = UiTheme.TextPrimary
        };
        box.GotFocus += (_, _) => Invalidate();
        box.LostFocus += (_, _) => Invalidate();
        Controls.Add(box);
        return box;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        var focused = Controls.Count > 0 && Controls[0].Focused;
        using var pen = new Pen(focused ? UiTheme.Brand : ColorTranslator.FromHtml("#D1D5DB"), focused ? 2 : 1);
        using var path = RoundedPath.Create(new Rectangle(0, 0, Width - 1, Height - 1), 8);
        e.Graphics.DrawPath(pen, path);
    }
}
