/*
 * Drives the overlay from a 250 ms WinForms timer: each tick polls the running slideshow through
 * late-bound COM calls, updates slideshow and talk-time state, decides whether the overlay should
 * be visible and pushes a TimerDisplay built from the selected time source. A second one-second
 * timer counts trial time while the overlay is visible and unlicensed. The source follows the
 * timerSource preference together with which network client is Enabled, and each client's
 * OnConnected disconnects the other. A discovery callback can raise a chooser dialog, which waits
 * while a slideshow runs. StartupComplete begins ticking, and Shutdown stops the timers, suspends
 * both clients and closes the forms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace PowerpointTimeroverlay
{
    /// <summary>
    /// Connects the PowerPoint object model, the timer sources and the overlay.
    /// </summary>
    internal class Controller
    {
        /// <summary>
        /// The host Application object, used only through reflection.
        /// </summary>
        private readonly object app;
        private readonly Action invalidateRibbon;

        internal readonly OverlayForm Overlay;
        internal readonly OntimeClient Ontime = new OntimeClient();
        internal readonly StagetimerClient Stagetimer = new StagetimerClient();
        internal readonly LicenseManager License = new LicenseManager();

        /// <summary>
        /// The 250 ms ticker drives polling and display; the 1000 ms trialTicker calls
        /// License.Count(1) once per tick while counting applies.
        /// </summary>
        private readonly System.Windows.Forms.Timer ticker = new System.Windows.Forms.Timer { Interval = 250 };
        private readonly System.Windows.Forms.Timer trialTicker = new System.Windows.Forms.Timer { Interval = 1000 };

        private SettingsForm settings;
        private OntimeForm ontimeForm;
        private StagetimerForm stagetimerForm;
        private RegistrationForm registration;

        /// <summary>
        /// manualShow comes from the ribbon toggle; closedForShow records that the user closed the
        /// overlay during the current slideshow so automatic showing stays off until the next one.
        /// </summary>
        private bool manualShow;
        private bool closedForShow;
        private bool slideShowRunning;
        private bool demoNoticeShown;
        /// <summary>
        /// Last visibility reported to the ribbon, so the ribbon is invalidated only on a change.
        /// </summary>
        private bool lastVisible;

        private int position;
        /// <summary>
        /// Slide and click index captured when the slideshow starts; talk time begins once either
        /// moves past them.
        /// </summary>
        private int startPosition;
        private int startClick;
        private DateTime? talkStart;
        private DateTime? talkEnd;

        internal Controller(object application, Action invalidateRibbon)
        {
            app = application;
            this.invalidateRibbon = invalidateRibbon;
            Overlay = new OverlayForm();
            // Reading Handle creates the window handle, which BeginInvoke needs, so callbacks can
            // be marshalled before the overlay has ever been shown.
            _ = Overlay.Handle;

            EnsureContext();
            Overlay.GearClicked += ShowSettings;
            Overlay.CloseClicked += CloseOverlay;
            Overlay.OverlayMenu = BuildMenu();

            Ontime.OnConnected = () => Stagetimer.Disconnect();
            Stagetimer.OnConnected = () => Ontime.Disconnect();
            // ChooseTimer is run on the overlay's UI thread through BeginInvoke, whatever thread
            // raises OnChoice.
            Ontime.OnChoice = (ontimes, stages) =>
                Overlay.BeginInvoke(new Action(() => ChooseTimer(ontimes, stages)));

            // Safe keeps an exception in a tick from escaping the timer event; the next tick
            // simply tries again.
            ticker.Tick += (s, e) => Safe(Tick);
            trialTicker.Tick += (s, e) => Safe(TrialTick);
        }

        private static void EnsureContext()
        {
            // Installs a WinForms synchronization context when the current thread lacks one, so
            // code that captures SynchronizationContext.Current here posts back to the message
            // loop.
            if (!(SynchronizationContext.Current is WindowsFormsSynchronizationContext))
                SynchronizationContext.SetSynchronizationContext(
                    new WindowsFormsSynchronizationContext());
        }

        private static void Safe(Action a) { try { a(); } catch { } }

        internal void StartupComplete()
        {
            EnsureContext();
            ticker.Start();
            trialTicker.Start();
            // StartTimers runs after both tickers are started and its failures are swallowed.
            Safe(StartTimers);
        }

        internal void Shutdown()
        {
            ticker.Stop();
            trialTicker.Stop();
            Ontime.Suspend();
            Stagetimer.Suspend();
            // Closes only the forms that were created and not yet disposed.
            foreach (Form f in new Form[] { settings, ontimeForm, stagetimerForm, registration })
                if (f != null && !f.IsDisposed) f.Close();
            // Bounds are saved before Close and Dispose while the form is still intact.
            Overlay.SaveBounds();
            Overlay.Close();
            Overlay.Dispose();
        }

        private ContextMenuStrip BuildMenu()
        {
            var menu = new ContextMenuStrip();
            menu.Items.Add(L10n.T("Einstellungen …"), null, (s, e) => ShowSettings());
            menu.Items.Add(L10n.T("Timer im Netzwerk suchen"), null, (s, e) => SearchTimers());
            menu.Items.Add(L10n.T("Position und Größe zurücksetzen"), null, (s, e) => Overlay.ResetBounds());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(L10n.T("Schließen"), null, (s, e) => CloseOverlay());
            return menu;
        }

        // ---- PowerPoint object model (late bound) ----

        private static object Get(object o, string name)
        {
            return o.GetType().InvokeMember(name, BindingFlags.GetProperty, null, o, null);
        }

        private static object Call(object o, string name, params object[] args)
        {
            return o.GetType().InvokeMember(name, BindingFlags.InvokeMethod, null, o, args);
        }

        /// <summary>
        /// Releases the runtime callable wrapper of an intermediate COM object right away instead
        /// of waiting for garbage collection; errors are ignored.
        /// </summary>
        private static void Release(object o)
        {
            try
            {
                if (o != null && Marshal.IsComObject(o)) Marshal.ReleaseComObject(o);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reads whether a slideshow window exists and, if so, the first window's slide position
        /// and click index; then applies the start, end or progress transition to the shared state.
        /// </summary>
        private void PollPowerPoint()
        {
            object windows = null;
            object window = null;
            object view = null;
            bool running;
            int pos = 0;
            int click = 0;
            try
            {
                windows = Get(app, "SlideShowWindows");
                running = Convert.ToInt32(Get(windows, "Count")) > 0;
                if (running)
                {
                    window = Call(windows, "Item", 1);
                    view = Get(window, "View");
                    pos = Convert.ToInt32(Get(view, "CurrentShowPosition"));
                    try
                    {
                        // The click index is optional; if the call fails, click stays 0.
                        click = Convert.ToInt32(Call(view, "GetClickIndex"));
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
                // A failed read skips this poll entirely and leaves all state unchanged, so a
                // transient COM error only costs one tick.
                return;
            }
            finally
            {
                // Released in reverse order of acquisition on every path, including the early
                // return.
                Release(view);
                Release(window);
                Release(windows);
            }

            // Entering a slideshow resets talk time, the closed-for-show flag and the demo notice,
            // and records the starting slide and click.
            if (running && !slideShowRunning)
            {
                slideShowRunning = true;
                position = startPosition = pos;
                startClick = click;
                closedForShow = false;
                talkStart = null;
                talkEnd = null;
                demoNoticeShown = false;
            }
            else if (!running && slideShowRunning)
            {
                slideShowRunning = false;
                // Freezes the talk time at the end of the show so the internal timer stops
                // counting.
                if (talkStart.HasValue && !talkEnd.HasValue) talkEnd = DateTime.Now;
                if (pendingChoice != null)
                {
                    var pending = pendingChoice;
                    pendingChoice = null;
                    // A choice deferred during the show is replayed now, posted so the dialog
                    // opens after this tick returns rather than inside it.
                    Overlay.BeginInvoke(new Action(() => ChooseTimer(pending.Item1, pending.Item2)));
                }
            }
            else if (running)
            {
                position = pos;
                // Example: a show started at slide 3 with click 0; talkStart is set on the first
                // poll that sees slide 4 or click 1, and only once.
                if (!talkStart.HasValue && (pos != startPosition || click > startClick)) talkStart = DateTime.Now;
            }
        }

        private bool ShouldShow
        {
            // A manual show always wins; automatic showing needs the autoShow preference, a
            // running slideshow and no close during this show.
            get { return manualShow || (Prefs.GetBool("autoShow", true) && slideShowRunning && !closedForShow); }
        }

        private void CloseOverlay()
        {
            manualShow = false;
            // Closing during a slideshow suppresses automatic reopening until the next show starts
            // or the user toggles the overlay on.
            if (slideShowRunning) closedForShow = true;
            // Tick applies the change immediately instead of waiting up to 250 ms for the timer.
            Tick();
        }

        internal void ToggleOverlay()
        {
            if (Overlay.Visible) CloseOverlay();
            else
            {
                manualShow = true;
                closedForShow = false;
                Tick();
            }
        }

        private void Tick()
        {
            EnsureContext();
            PollPowerPoint();
            bool show = ShouldShow;
            if (show && !Overlay.Visible)
            {
                Overlay.Show();
                // Resetting the flag lets the registration prompt appear again after the overlay
                // is reopened.
                demoNoticeShown = false;
            }
            else if (!show && Overlay.Visible)
            {
                Overlay.SaveBounds();
                Overlay.Hide();
            }
            // Called on every tick while shown, so the overlay is raised again about four times a
            // second.
            if (show) Overlay.KeepOnTop();

            if (Overlay.Visible != lastVisible)
            {
                lastVisible = Overlay.Visible;
                invalidateRibbon();
            }

            Overlay.SetDisplay(CurrentDisplay());
        }

        private void TrialTick()
        {
            // Trial time is counted only while the overlay is visible and the license is missing.
            if (!Overlay.Visible || License.IsLicensed) return;
            License.Count(1);
            if (License.TrialEnded && !demoNoticeShown)
            {
                // The flag limits the registration prompt to once until it is reset by reopening
                // or a new slideshow.
                demoNoticeShown = true;
                ShowRegistration();
            }
        }

        // ---- time sources ----

        private string Source
        {
            // An empty value is neither "stagetimer" nor "internal", so an enabled OntimeClient is
            // used by default.
            get { return Prefs.Get("timerSource", string.Empty); }
        }

        private TimerDisplay CurrentDisplay()
        {
            TimerDisplay d = new TimerDisplay();

            // After the trial ends, the DEMO display replaces every source.
            if (License.TrialEnded)
            {
                d.Time = "DEMO";
                d.Tone = Tone.Demo;
                d.Caption = L10n.T("Freie Version – bitte registrieren");
                return d;
            }

            // Precedence: StagetimerClient only when chosen and enabled, then OntimeClient unless
            // "internal" is chosen, otherwise the internal talk timer.
            if (Source == "stagetimer" && Stagetimer.Enabled)
            {
                StagetimerClient t = Stagetimer;
                d.Caption = !t.Connected ? t.Status : t.TimerName.Length == 0 ? "Stagetimer" : t.TimerName;
                double? ms = t.RemainingMs;
                Fill(d, ms, t.IsPaused, t.Running);
                d.Message = t.Message;
                // Warning is the smaller of two minutes and 20% of the duration, danger the
                // smaller of one minute and 10%; a 300000 ms timer gets 60000 and 30000.
                if (ms.HasValue && t.DurationMs.HasValue)
                    Bar(d, ms.Value, (double)t.DurationMs, Math.Min(120000, (double)t.DurationMs * 0.2), Math.Min(60000, (double)t.DurationMs * 0.1));
            }
            else if (Source != "internal" && Ontime.Enabled)
            {
                OntimeClient t = Ontime;
                d.Caption = !t.Connected ? t.Status : t.EventTitle.Length == 0 ? "Ontime" : t.EventTitle;
                double? ms = t.RemainingMs;
                Fill(d, ms, t.IsPaused, t.IsRunning);
                d.Message = t.TimerMessage;
                d.Blink = t.TimerMessageBlinks;
                d.Secondary = t.SecondaryMessage;
                if (ms.HasValue && t.DurationMs.HasValue)
                    Bar(d, ms.Value, (double)t.DurationMs, t.WarningMs ?? 120000, t.DangerMs ?? 60000);
            }
            else
            {
                // Whole seconds from talk start to talk end, or to now while running; 3725 seconds
                // gives 01:02:05.
                int sec = talkStart.HasValue ? (int)((talkEnd ?? DateTime.Now) - talkStart.Value).TotalSeconds : 0;
                d.Time = string.Format("{0:00}:{1:00}:{2:00}", sec / 3600, sec / 60 % 60, sec % 60);
                d.Tone = talkStart.HasValue && !talkEnd.HasValue ? Tone.Running : Tone.Stopped;
                // The hint about the first click appears only during a slideshow before talk time
                // has begun.
                d.Caption = !talkStart.HasValue && slideShowRunning
                    ? L10n.T("Vortragszeit – startet mit dem ersten Klick") : L10n.T("Vortragszeit");
            }
            return d;
        }

        private static void Fill(TimerDisplay d, double? ms, bool paused, bool running)
        {
            // With no remaining time the display shows a placeholder and the Idle tone.
            if (!ms.HasValue) { d.Time = "--:--"; d.Tone = Tone.Idle; return; }
            d.Time = TimeFormat.Format(ms.Value);
            // A negative remaining time is Over even when paused or stopped.
            d.Tone = ms < 0 ? Tone.Over : paused ? Tone.Paused : running ? Tone.Running : Tone.Stopped;
        }

        private static void Bar(TimerDisplay d, double ms, double duration, double warning, double danger)
        {
            // A zero or negative duration would divide by zero, so Progress and BarTone are left
            // unset.
            if (duration <= 0) return;
            // Fraction elapsed, clamped to 0–1: 45000 ms left of 60000 gives 0.25, and overtime
            // gives 1.
            d.Progress = Math.Min(1.0, Math.Max(0.0, 1.0 - ms / duration));
            // Using <= gives the stronger tone exactly at a threshold.
            d.BarTone = ms <= danger ? BarTone.Danger : ms <= warning ? BarTone.Warning : BarTone.Safe;
        }

        /// <summary>
        /// Follows the same precedence as CurrentDisplay so the status text names the source
        /// actually shown.
        /// </summary>
        internal string SourceLine
        {
            get
            {
                if (Source == "stagetimer" && Stagetimer.Enabled) return "Stagetimer – " + Stagetimer.Status;
                if (Source != "internal" && Ontime.Enabled) return "Ontime – " + Ontime.Status;
                return Ontime.Scanning
                    ? L10n.T("Interner Timer – suche Ontime und Stagetimer …")
                    : L10n.T("Interner Timer (Vortragszeit, startet mit dem ersten Klick)");
            }
        }

        internal bool SourceOK
        {
            get
            {
                if (Source == "stagetimer" && Stagetimer.Enabled) return Stagetimer.Connected;
                if (Source != "internal" && Ontime.Enabled) return Ontime.Connected;
                // The internal timer needs no connection, so it always counts as OK.
                return true;
            }
        }

        internal string PowerPointLine
        {
            get
            {
                return slideShowRunning
                    ? L10n.T("Präsentation läuft – Folie %d", position)
                    : L10n.T("Keine Bildschirmpräsentation");
            }
        }

        private void StartTimers()
        {
            string source = Source;
            // Stagetimer is bound when chosen explicitly, or when nothing forbids it and only
            // Stagetimer is enabled; either way it starts only if enabled and the source is not
            // "internal".
            if (source == "stagetimer" || (source != "internal" && Stagetimer.Enabled && !Ontime.Enabled))
            {
                // bind Stagetimer
                if (source != "internal" && Stagetimer.Enabled)
                {
                    Stagetimer.Start();
                    return;
                }
            }
            if (source != "internal" && Ontime.Enabled)
            {
                Ontime.Start();
                return;
            }
            // Reached when no client was started, including when the source is "internal".
            Ontime.Search(true, true);
        }

        internal void SearchTimers()
        {
            EnsureContext();
            if (!Ontime.Scanning) Ontime.Search(true, true);
        }

        /// <summary>
        /// Guards against a second chooser while one is open, since ShowDialog pumps messages and
        /// posted choices can arrive meanwhile.
        /// </summary>
        private bool choosing;

        // Several timers in the network: ask the user.
        private Tuple<List<OntimeServer>, List<StagetimerDesktop>> pendingChoice;

        private void ChooseTimer(List<OntimeServer> ontimes, List<StagetimerDesktop> stagetimers)
        {
            // Empty results never open a dialog.
            if (choosing || ontimes.Count + stagetimers.Count == 0) return;
            // While the slideshow runs, the choice waits until it ends,
            // unless the settings are open.
            if (slideShowRunning && (settings == null || !settings.Visible))
            {
                pendingChoice = Tuple.Create(ontimes, stagetimers);
                return;
            }

            var items = ontimes.Select(o => o.Label)
                .Concat(stagetimers.Select(s => s.Label)).ToList();
            // The internal timer is always the last item; it is preselected when it is the current
            // source, otherwise the first item is.
            items.Add(L10n.T("Interner Timer (Vortragszeit)"));
            choosing = true;
            try
            {
                using (ChooserForm form = new ChooserForm(items,
                    Source == "internal" ? items.Count - 1 : 0))
                {
                    // Cancelling or a negative choice changes nothing.
                    if (form.ShowDialog() != DialogResult.OK || form.Choice < 0) return;
                    int choice = form.Choice;
                    // Indexes map in list order: with two OntimeClient servers and one desktop
                    // app, 0–1 connect Ontime, 2 uses the desktop app and 3 the internal timer.
                    if (choice < ontimes.Count)
                        Ontime.Connect(ontimes[choice]);
                    else if (choice < ontimes.Count + stagetimers.Count)
                        UseStagetimer(stagetimers[choice - ontimes.Count]);
                    else
                        UseInternalTimer();
                }
            }
            finally
            {
                // Cleared in finally so an exception cannot leave the chooser blocked.
                choosing = false;
            }
        }

        private void UseStagetimer(StagetimerDesktop d)
        {
            // Without API v1 the user gets a message and the client is left unchanged.
            if (!d.ApiV1)
            {
                MessageBox.Show(L10n.T(
                    "Die Stagetimer-Desktop-App auf %@ unterstützt die API v1 noch nicht. Bitte Stagetimer aktualisieren.", d.Address),
                    L10n.T("Stagetimer-App zu alt"),
                    MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1,
                    MessageBoxOptions.DefaultDesktopOnly);
                return;
            }
            Stagetimer.Server = d.Address;
            // Without a room ID or API key the setup form opens instead of connecting.
            if (Stagetimer.RoomID.Length == 0 || Stagetimer.ApiKey.Length == 0)
                ShowStagetimerSetup();
            else Stagetimer.Connect();
        }

        internal void UseInternalTimer()
        {
            Ontime.Disconnect();
            Stagetimer.Disconnect();
            // Storing "internal" makes StartTimers, CurrentDisplay and SourceLine fall back to the
            // talk timer.
            Prefs.Set("timerSource", "internal");
        }

        /// <summary>
        /// Reuses the open form or builds a new one if it was never made or was disposed, then
        /// shows it modeless and brings it forward.
        /// </summary>
        private static T ShowForm<T>(ref T form, Func<T> make) where T : Form
        {
            if (form == null || form.IsDisposed) form = make();
            form.Show();
            form.Activate();
            return form;
        }

        internal void ShowSettings() { EnsureContext(); ShowForm(ref settings, () => new SettingsForm(this)); }
        internal void ShowOntimeSetup() { EnsureContext(); ShowForm(ref ontimeForm, () => new OntimeForm(Ontime)); }
        internal void ShowStagetimerSetup() { EnsureContext(); ShowForm(ref stagetimerForm, () => new StagetimerForm(Stagetimer)); }

        internal void ShowRegistration()
        {
            ShowForm(ref registration, () =>
            {
                RegistrationForm f = new RegistrationForm(License);
                // When registration closes the ribbon is invalidated so the Register label
                // reflects the new license state.
                f.FormClosed += (s, e) => invalidateRibbon();
                return f;
            });
        }
    }
}
