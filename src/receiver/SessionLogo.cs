/*
 * Paints a centred round mark whose colour follows the phase string given to SetPhase. Each call
 * to SetPhase invalidates the control so that it repaints.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

sealed class SessionLogo : Control {
    string phase;
    internal SessionLogo() { Dock = DockStyle.Fill; DoubleBuffered = true; ResizeRedraw = true; }
    internal void SetPhase(string value) { phase = value; Invalidate(); }
    protected override void OnPaint(PaintEventArgs args) {
        base.OnPaint(args);
        // Any phase other than consented, starting or active, null included, gets the dark slate
        // colour.
        Color mark = phase == "consented" ? Color.FromArgb(30, 102, 178) : phase == "starting" ? Color.FromArgb(152, 206, 255)
            : phase == "active" ? Color.White : Color.FromArgb(50, 60, 75);
        // The diameter is the shorter side less 4, centred, e.g. a 100×60 control gives 56 at (22,
        // 2).
        int size = Math.Min(Width, Height) - 4;
        var circle = new Rectangle((Width - size) / 2, (Height - size) / 2, size, size);
        args.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (var pen = new Pen(mark, size / 8f)) {
            // The pen is an eighth of the diameter wide and is centred on the outline, so
            // insetting by a sixteenth keeps the ring inside. Other phases fill the disc and then
            // cut a plus sign into it in the back colour.
            if (phase == "ended") { args.Graphics.DrawEllipse(pen, Rectangle.Inflate(circle, -size / 16, -size / 16)); return; }
            using (var brush = new SolidBrush(mark)) args.Graphics.FillEllipse(brush, circle);
            pen.Color = BackColor;
            args.Graphics.DrawLine(pen, circle.Left + size / 2f, circle.Top + size / 4f, circle.Left + size / 2f, circle.Bottom - size / 4f);
            args.Graphics.DrawLine(pen, circle.Left + size / 4f, circle.Top + size / 2f, circle.Right - size / 4f, circle.Top + size / 2f);
        }
    }
}
