/*
 * Borderless window that stays on top and paints the current TimerDisplay in horizontal bands:
 * caption, large time, message, secondary line, and a progress bar along the bottom edge. Its
 * bounds are kept in Prefs as an invariant-culture rectangle string, read on construction and
 * written by SaveBounds. Mouse down records the cursor and bounds. Mouse move then either moves
 * the window or, when the press was inside the lower right grip, resizes it. Two glyph labels
 * raise GearClicked and CloseClicked for the owner to handle.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PowerpointTimeroverlay
{
    /// <summary>The timer window: drag to move, drag its lower right corner to resize.</summary>
    internal class OverlayForm : Form
    {
        /// <summary>
        /// Side length, in pixels, of the square in the lower right corner that starts a resize.
        /// </summary>
        private const int Grip = 16;
        private static readonly RectangleConverter Converter = new RectangleConverter();
        internal TimerDisplay Display { get; private set; } = new TimerDisplay();
        /// <summary>
        /// The screen position of the cursor and the window bounds at mouse down; every move is
        /// measured from these.
        /// </summary>
        private Point grab;
        private Rectangle grabbed;
        private bool resizing;

        public event Action GearClicked;
        public event Action CloseClicked;

        public ContextMenuStrip OverlayMenu { set { ContextMenuStrip = value; } }

        public OverlayForm()
        {
            Text = "Timeroverlay";
            FormBorderStyle = FormBorderStyle.None;
            TopMost = true;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.Black;
            DoubleBuffered = true;
            MinimumSize = new Size(160, 80);
            string saved = Prefs.Get("overlayBounds", string.Empty);
            // Saved bounds use the invariant format, so they read back the same under any culture.
            // With nothing saved, the default position is used.
            Bounds = saved.Length > 0 ? (Rectangle)Converter.ConvertFromInvariantString(saved) : DefaultOverlayBounds();
            // The glyphs sit 24 and 44 px from the right edge and are anchored there, so they stay
            // in the corner when the window is resized.
            Glyph("✕", 24, () => CloseClicked?.Invoke());
            Glyph("⚙", 44, () => GearClicked?.Invoke());
        }

        private void Glyph(string text, int fromRight, Action click)
        {
            var l = new Label
            {
                Text = text, AutoSize = true, ForeColor = Color.Gray, Cursor = Cursors.Hand,
                Font = new Font(UI.BaseFont.FontFamily, 12f),
                Location = new Point(ClientSize.Width - fromRight, 4), Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            l.Click += (s, e) => click();
            Controls.Add(l);
        }

        private static Rectangle DefaultOverlayBounds()
        {
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            // 400 by 170 px, placed 20 px from the top and right edges of the primary screen's
            // working area.
            return new Rectangle(area.Right - 420, area.Top + 20, 400, 170);
        }

        /// <summary>
        /// The window appears without taking focus from the window that is currently active.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        public void SetDisplay(TimerDisplay d)
        {
            Display = d;
            Invalidate();
        }

        public void KeepOnTop()
        {
            TopMost = true;
            BringToFront();
        }

        public void SaveBounds()
        {
            Prefs.Set("overlayBounds", Converter.ConvertToInvariantString(Bounds));
        }

        public void ResetBounds()
        {
            Bounds = DefaultOverlayBounds();
            SaveBounds();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            grab = Cursor.Position;
            grabbed = Bounds;
            // With a client area of 400 by 170, a press counts as a resize when X >= 384 and Y >=
            // 154.
            resizing = e.X >= ClientSize.Width - Grip && e.Y >= ClientSize.Height - Grip;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (e.Button != MouseButtons.Left) return;
            // Screen coordinates are used because the window itself moves while dragging; the
            // point inside the window would change with it.
            int dx = Cursor.Position.X - grab.X, dy = Cursor.Position.Y - grab.Y;
            // MinimumSize holds the window at 160 by 80 or larger, however far the corner is
            // dragged.
            if (resizing) Size = new Size(grabbed.Width + dx, grabbed.Height + dy);
            else Location = new Point(grabbed.X + dx, grabbed.Y + dy);
        }

        // Indexed by Tone and by BarTone.
        private static readonly Color[] ToneColors = { Color.Gray, Color.White, Color.LimeGreen, Color.Gold, Color.Red, Color.Orange };
        /// <summary>
        /// Indexed by BarTone: green for Safe, gold for Warning, red for Danger.
        /// </summary>
        private static readonly Color[] BarColors = { Color.LimeGreen, Color.Gold, Color.Red };

        /// <summary>
        /// Centres the text in a band that spans the full width, from top down by height, in the
        /// base font family at the given size.
        /// </summary>
        private void Draw(Graphics g, string text, float size, Color color, float top, float height, FontStyle style = FontStyle.Regular)
        {
            var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            using (var font = new Font(UI.BaseFont.FontFamily, size, style))
            using (var brush = new SolidBrush(color))
                g.DrawString(text, font, brush, new RectangleF(0, top, ClientSize.Width, height), format);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            int w = ClientSize.Width, h = ClientSize.Height;
            // The small text is 8% of the height and at least 7: at a height of 170 it is 13.6.
            float small = Math.Max(7f, h * 0.08f);
            Draw(e.Graphics, Display.Caption, small, Color.Silver, 0, h * 0.16f);
            // The time size is the smaller of 32% of the height and the width divided by the
            // length plus one. At 400 by 170 with "12:34", that is min(54.4, 66.7) = 54.4, and it
            // is never below 8.
            Draw(e.Graphics, Display.Time, Math.Max(8f, Math.Min(h * 0.32f, w / (Display.Time.Length + 1f))),
                ToneColors[(int)Display.Tone], h * 0.14f, h * 0.5f, FontStyle.Bold);
            // A blinking message shows in the first half of each second only.
            if (!Display.Blink || DateTime.Now.Millisecond < 500)
                Draw(e.Graphics, Display.Message, small * 1.2f, Color.White, h * 0.64f, h * 0.14f, FontStyle.Bold);
            // Bands as fractions of the height: caption 0–0.16, time 0.14–0.64, message 0.64–0.78,
            // secondary 0.78–0.90.
            Draw(e.Graphics, Display.Secondary, small, Color.Silver, h * 0.78f, h * 0.12f);
            // The bar is 6 px high, and Progress is the fraction of the width it fills: 0.25 fills
            // 100 of 400 px. When Progress is null, no bar is drawn.
            if (Display.Progress.HasValue)
                using (var brush = new SolidBrush(BarColors[(int)Display.BarTone]))
                    e.Graphics.FillRectangle(brush, 0, h - 6, (float)(w * Display.Progress.Value), 6);
        }
    }
}
