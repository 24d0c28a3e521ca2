/*
 * Draws a flat button itself: background fill, a one-pixel border and centered text, each in gray
 * shades that change when the button is disabled.
 */
using System.Drawing;
using System.Windows.Forms;

namespace BadassVpn
{
    public sealed class GrayButton : Button
    {
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);

            using (Pen border = new Pen(Enabled ? Color.FromArgb(210, 210, 210) : Color.FromArgb(100, 100, 100)))
            {
                // Width - 1 and Height - 1 keep the right and bottom edges inside the control,
                // because DrawRectangle covers one pixel more than the given size.
                e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
            }

            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle,
                Enabled ? ForeColor : Color.FromArgb(170, 170, 170),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

            if (Focused)
            {
                // Shrinking the client area by 5 pixels on every side keeps the focus cue inside
                // the border.
                ControlPaint.DrawFocusRectangle(e.Graphics,
                    Rectangle.Inflate(ClientRectangle, -5, -5));
            }
        }
    }
}
