namespace SelroZo.DesktopRecorder.Controls;

/// <summary>A white card with rounded corners.</summary>
public class RoundedPanel : Panel
{
    public RoundedPanel()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
        BackColor = UiTheme.Surface;
    }

    public int CornerRadius { get; set; } = 12;

    protected override void OnPaint(PaintEventArgs e)
    {
        // The corners outside the card show the parent's colour; the children inherit the card's own.
        e.Graphics.Clear(Parent?.BackColor ?? UiTheme.WindowBackground);
        RoundedPath.Fill(e.Graphics, new Rectangle(0, 0, Width - 1, Height - 1), CornerRadius, BackColor);
        base.OnPaint(e);
    }
}
