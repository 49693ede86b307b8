/*
 * Static builders for the setup dialogs: Column and Row stack controls in auto-sizing flow panels,
 * while Text, Title, Button, Check and Group create controls whose text goes through L10n.T. Check
 * binds a checkbox straight to a preference, Follow refreshes a form on a half-second timer until
 * it closes, and Setup turns a Form into a fixed, topmost, auto-sized dialog around one content
 * control.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PowerpointTimeroverlay
{
    internal static class UI
    {
        /// <summary>
        /// Default maximum label width in pixels; longer text wraps.
        /// </summary>
        public const int Wide = 520;

        public static Font BaseFont { get { return SystemFonts.MessageBoxFont; } }

        public static FlowLayoutPanel Column(params Control[] items)
        {
            var f = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown, WrapContents = false,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0)
            };
            // Null entries are skipped, so callers can pass null for a control they leave out.
            f.Controls.AddRange(items.Where(c => c != null).ToArray());
            return f;
        }

        public static FlowLayoutPanel Row(params Control[] items)
        {
            // Builds a Column, then changes direction to left-to-right and adds a small vertical
            // margin.
            var f = Column(items);
            f.FlowDirection = FlowDirection.LeftToRight;
            f.Margin = new Padding(0, 2, 0, 2);
            return f;
        }

        public static Label Text(string text, bool small = false, int width = Wide)
        {
            var l = new Label
            {
                Text = L10n.T(text), AutoSize = true,
                MaximumSize = new Size(width, 0),
                Margin = new Padding(3, 4, 3, 4)
            };
            if (small)
            {
                l.ForeColor = SystemColors.GrayText;
                l.Font = new Font(BaseFont.FontFamily, BaseFont.Size * 0.92f);
            }
            return l;
        }

        public static Label Title(string text)
        {
            var l = Text(text);
            l.Font = new Font(BaseFont.FontFamily, BaseFont.Size * 1.5f, FontStyle.Bold);
            return l;
        }

        public static Button Button(string text, Action click)
        {
            var b = new Button
            {
                Text = L10n.T(text), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(6, 2, 6, 2), UseVisualStyleBackColor = true
            };
            // Exceptions from the action are swallowed so they never escape the Click event.
            b.Click += (s, e) => { try { click(); } catch (Exception) { } };
            return b;
        }

        public static CheckBox Check(string text, string pref, bool def, Action changed = null, bool invert = false)
        {
            var c = new CheckBox
            {
                Text = L10n.T(text), AutoSize = true,
                Checked = Prefs.GetBool(pref, def) != invert,
                Margin = new Padding(3, 3, 3, 3)
            };
            c.CheckedChanged += (s, e) =>
            {
                Prefs.Set(pref, c.Checked != invert);
                if (changed != null) changed();
            };
            return c;
        }

        public static GroupBox Group(string title, Control content)
        {
            var g = new GroupBox
            {
                Text = L10n.T(title), AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 6, 10, 8),
                Margin = new Padding(3, 6, 3, 6)
            };
            // Places the content below the group caption, 1.4 font heights down, because GroupBox
            // does no layout of its own.
            content.Location = new Point(10, (int)(BaseFont.Height * 1.4));
            g.Controls.Add(content);
            return g;
        }

        /// <summary>Runs update now and twice a second while the form is open.</summary>
        public static void Follow(Form f, Action update)
        {
            // The timer is disposed when the form closes; the first update runs directly, so an
            // exception there reaches the caller, unlike later ticks.
            var t = new Timer { Interval = 500 };
            t.Tick += (s, e) => { try { update(); } catch (Exception) { } };
            f.FormClosed += (s, e) => t.Dispose();
            update();
            t.Start();
        }

        public static void Setup(Form f, string title, Control content)
        {
            f.Text = L10n.T(title);
            f.Font = BaseFont;
            // No automatic scaling; sizes follow the message-box font and the fixed pixel widths
            // and paddings.
            f.AutoScaleMode = AutoScaleMode.None;
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MaximizeBox = false;
            f.MinimizeBox = false;
            f.ShowInTaskbar = false;
            f.TopMost = true;
            f.StartPosition = FormStartPosition.CenterScreen;
            f.AutoSize = true;
            f.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            f.Padding = new Padding(14);
            // Content sits at the 14-pixel padding so auto-sizing adds the same margin around it.
            content.Location = new Point(14, 14);
            f.Controls.Add(content);
        }
    }
}
