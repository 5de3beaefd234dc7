namespace SelroZo.DesktopRecorder.Controls;

/// <summary>A flat button with rounded corners in one base colour, lighter under the mouse.</summary>
public class RoundedButton : Button
{
    private Color _baseColor = UiTheme.Brand;
    private bool _hover;

    public RoundedButton()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        ForeColor = Color.White;
        Cursor = Cursors.Hand;
    }

    public void SetBaseColor(Color color)
    {
        _baseColor = color;
        Invalidate();
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        _hover = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _hover = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(Parent?.BackColor ?? UiTheme.Surface);
        var color = !Enabled ? Color.FromArgb(150, _baseColor) : _hover ? ControlPaint.Light(_baseColor, 0.2f) : _baseColor;
        RoundedPath.Fill(e.Graphics, new Rectangle(0, 0, Width - 1, Height - 1), 10, color);
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.RightToLeft);
    }
}
