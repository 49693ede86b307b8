// Stand-in for PowerPoint, the host that loads the add-in, which these machines lack: it calls
// Connect as the host does, shows its ribbon as buttons that call the callbacks by name, and plays
// a slide show through the late-bound members that Controller reads.
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using PowerpointTimeroverlay;

namespace PowerPointStandIn
{
    public class App
    {
        public SlideShowWindows SlideShowWindows { get; } = new SlideShowWindows();
    }

    public class SlideShowWindows
    {
        public bool Running;
        public readonly SlideShowWindow Window = new SlideShowWindow();
        public int Count { get { return Running ? 1 : 0; } }
        /// <summary>
        /// Item ignores its index and returns the one window even while Count is 0, unlike
        /// PowerPoint, where an index outside 1 to Count throws.
        /// </summary>
        public SlideShowWindow Item(int index) { return Window; }
    }

    public class SlideShowWindow
    {
        public SlideShowView View { get; } = new SlideShowView();
    }

    public class SlideShowView
    {
        public int Position = 1, Click;
        public int CurrentShowPosition { get { return Position; } }
        public int GetClickIndex() { return Click; }
    }

    public class RibbonControl
    {
        public string Id { get; set; }
    }

    public class Ribbon
    {
        public event Action Invalidated;
        public void Invalidate() { Invalidated?.Invoke(); }
    }

    public class HostForm : Form
    {
        public readonly App App = new App();
        public readonly Connect AddIn = new Connect();
        public readonly Ribbon Ribbon = new Ribbon();
        private readonly FlowLayoutPanel page = new FlowLayoutPanel { Dock = DockStyle.Fill };

        public HostForm()
        {
            Text = "PowerPoint (Stand-in)";
            Size = new Size(900, 200);
            Controls.Add(page);
            SlideShowWindows w = App.SlideShowWindows;
            SlideShowView v = w.Window.View;
            ShowButton("Bildschirmpräsentation starten", () => { w.Running = true; v.Position = 1; v.Click = 0; });
            ShowButton("Klick", () => v.Click++);
            ShowButton("Nächste Folie", () => { v.Position++; v.Click = 0; });
            ShowButton("Präsentation beenden", () => w.Running = false);
        }

        private void ShowButton(string text, Action act)
        {
            var b = new Button { Text = text, AutoSize = true };
            b.Click += (s, e) => act();
            page.Controls.Add(b);
        }

        private object Call(string callback, params object[] args)
        {
            return AddIn.GetType().GetMethod(callback).Invoke(AddIn, args);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Array custom = new object[0];
            // Passes null as the add-in instance, where PowerPoint passes the add-in's own
            // COMAddIn object.
            AddIn.OnConnection(App, 0, null, ref custom);
            XElement ui = XElement.Parse(AddIn.GetCustomUI("Microsoft.PowerPoint.Presentation"));
            XNamespace ns = ui.Name.Namespace;
            page.Controls.Add(new Label { Text = (string)ui.Descendants(ns + "tab").First().Attribute("label") + ":", AutoSize = true });
            foreach (XElement c in ui.Descendants(ns + "group").Elements()) page.Controls.Add(RibbonButton(c));
            Call((string)ui.Attribute("onLoad"), Ribbon);
            AddIn.OnStartupComplete(ref custom);
        }

        private Control RibbonButton(XElement c)
        {
            var control = new RibbonControl { Id = (string)c.Attribute("id") };
            string getLabel = (string)c.Attribute("getLabel"), getPressed = (string)c.Attribute("getPressed");
            string onAction = (string)c.Attribute("onAction");
            CheckBox toggle = c.Name.LocalName == "toggleButton" ? new CheckBox { Appearance = Appearance.Button } : null;
            ButtonBase b = toggle ?? (ButtonBase)new Button();
            b.AutoSize = true;
            b.Text = (string)c.Attribute("label");
            b.Click += (s, e) => Call(onAction, toggle == null ? new object[] { control } : new object[] { control, toggle.Checked });
            Action refresh = () =>
            {
                if (getLabel != null) b.Text = (string)Call(getLabel, control);
                if (toggle == null) return;
                toggle.Checked = (bool)Call(getPressed, control);
                toggle.BackColor = toggle.Checked ? Color.LightSkyBlue : SystemColors.Control;
            };
            Ribbon.Invalidated += refresh;
            refresh();
            return b;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            Array custom = new object[0];
            AddIn.OnBeginShutdown(ref custom);
            AddIn.OnDisconnection(1, ref custom);
            base.OnFormClosing(e);
        }

        [STAThread]
        private static void Main()
        {
            Application.Run(new HostForm());
        }
    }
}
