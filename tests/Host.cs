using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using PowerPointStandIn;
using PowerpointTimeroverlay;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The PowerPoint stand-in with the add-in loaded, as a user starts it.</summary>
internal sealed class Host : IDisposable
{
    public readonly HostForm Form = new HostForm();

    public Host(int trialUsed = 0, bool fresh = true)
    {
        Prefs.Set("searchHosts", "127.0.0.9");
        Prefs.Set("trialUsed", trialUsed.ToString());
        foreach (string key in fresh ? new[] { "timerSource", "ontimeEnabled", "stagetimerEnabled", "stagetimerRoom", "stagetimerKey", "autoShow" } : new string[0])
            Prefs.Set(key, string.Empty);
        Form.Show();
        // Waits until the add-in's Ontime scan is over so tests start from a settled state.
        Until(() => !Controller.Ontime.Scanning);
    }

    /// <summary>
    /// Reads the private field named controller of Connect by reflection on each access.
    /// </summary>
    public Controller Controller => (Controller)typeof(Connect).GetField("controller", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form.AddIn);
    public TimerDisplay Display => Controller.Overlay.Display;
    public SlideShowWindows Show => Form.App.SlideShowWindows;

    public static RibbonControl Ribbon(string id) => new RibbonControl { Id = id };
    public static T Open<T>() where T : Form => Application.OpenForms.OfType<T>().LastOrDefault();
    public static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));
    public static bool Shows(Control c, string text) => All(c).Any(x => x.Text.Contains(text));

    /// <summary>
    /// Calls the protected OnClick of the first control whose Text matches exactly, raising Click
    /// without a visible mouse click; First throws if no control matches.
    /// </summary>
    public static void Click(Control c, string text) =>
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(All(c).First(x => x.Text == text), new object[] { EventArgs.Empty });

    /// <summary>Runs the message loop until done holds or the time is up.</summary>
    public static bool Until(Func<bool> done, int ms = 8000)
    {
        // Runs Application.DoEvents every 20 ms so the add-in's timers and form events run on this
        // thread; the final done() decides the result after the deadline.
        for (DateTime end = DateTime.Now.AddMilliseconds(ms); !done() && DateTime.Now < end; Thread.Sleep(20)) Application.DoEvents();
        return done();
    }

    public void Dispose()
    {
        Form.Close();
    }
}
