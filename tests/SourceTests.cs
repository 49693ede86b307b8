using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using PowerpointTimeroverlay;
using ServersStandIn;
using Xunit;

public class SourceTests
{
    /// <summary>Notes the chooser's entries and picks the one ending with pick.</summary>
    private static Timer Chooser(List<string> seen, string pick)
    {
        // A Windows Forms timer, so Tick runs on the UI thread during Host.Until's DoEvents and
        // during the dialog's own loop.
        var timer = new Timer { Interval = 100, Enabled = true };
        timer.Tick += (s, e) =>
        {
            ChooserForm chooser = Host.Open<ChooserForm>();
            if (chooser == null || !chooser.Visible) return;
            ListBox list = Host.All(chooser).OfType<ListBox>().Single();
            seen.AddRange(list.Items.Cast<string>());
            // The index is looked up in seen and applied to the list, so seen must be empty when
            // the dialog appears for the two to line up.
            list.SelectedIndex = seen.FindIndex(x => x.EndsWith(pick));
            // Setting DialogResult on a form shown with ShowDialog closes it with that result.
            chooser.DialogResult = DialogResult.OK;
        };
        return timer;
    }

    [Fact]
    public void SearchWaitsForTheShowThenConnectsTheChosenOntime()
    {
        var seen = new List<string>();
        // Four servers on separate loopback addresses: two Ontime, one Stagetimer with API v1 and
        // one in old mode without it.
        using (new Server("ontime", "127.0.0.21:4001"))
        using (new Server("ontime", "127.0.0.22:4001"))
        using (new Server("stagetimer", "127.0.0.23:1000"))
        using (new Server("stagetimer", "127.0.0.24:1000", "old"))
        using (var h = new Host())
        using (Chooser(seen, "127.0.0.22"))
        {
            // Search hosts are separated by spaces.
            Prefs.Set("searchHosts", "127.0.0.21 127.0.0.22 127.0.0.23 127.0.0.24");
            h.Show.Running = true;
            Host.Until(() => h.Controller.PowerPointLine != "Keine Bildschirmpräsentation");
            h.Form.AddIn.OnButton(Host.Ribbon("Search"));
            // While the show runs, the search must not show the chooser for 2.5 s; it appears only
            // after the show ends below.
            Assert.False(Host.Until(() => seen.Any(), 2500));
            h.Show.Running = false;
            Assert.True(Host.Until(() => h.Controller.Ontime.Connected));
            // Entries come in host order, the old Stagetimer marked as lacking API v1, with the
            // internal timer last.
            Assert.Equal(new[] { "Ontime 3.8.0 auf 127.0.0.21", "Ontime 3.8.0 auf 127.0.0.22", "Stagetimer-Desktop-App auf 127.0.0.23",
                "Stagetimer-Desktop-App auf 127.0.0.24 (ohne API v1)", "Interner Timer (Vortragszeit)" }, seen);
        }
    }

    [Fact]
    public void OntimeSetUpByHandShowsTimeTitleMessagesBarPauseAndOvertime()
    {
        // Warning at 120 s exceeds the 100 s duration, so the bar is in warning from the start;
        // the second server's 1 s countdown has long run out when it is used below.
        using (var ontime = new Server("ontime", "127.0.0.11:4001", "title=Keynote", "duration=100", "warning=120", "message=Schluss", "blink", "secondary=Fragen"))
        using (new Server("ontime", "127.0.0.12:4001", "duration=1"))
        using (var h = new Host())
        {
            h.Controller.ShowOntimeSetup();
            OntimeForm form = Host.Open<OntimeForm>();
            foreach (string a in new[] { "", "127.0.0.14", "127.0.0.11" })
            {
                Host.All(form).OfType<TextBox>().Single().Text = a;
                Host.Click(form, "Verbinden");
                // Addresses are typed without a port, and the test still expects a connection to
                // the server on 4001.
                Assert.True(Host.Until(() => Host.Shows(form, a == "" ? "Bitte eine Adresse" : a == "127.0.0.14" ? "nicht erreichbar" : "Verbunden mit")));
            }
            Assert.True(Host.Until(() => h.Display.Caption == "Keynote"));
            TimerDisplay d = h.Display;
            Assert.Equal(new object[] { "Schluss", true, "Fragen", Tone.Running, BarTone.Warning }, new object[] { d.Message, d.Blink, d.Secondary, d.Tone, d.BarTone });
            // 100 s on the clock reads "01:40" down to "01:00", so this holds for roughly the
            // first 40 s.
            Assert.StartsWith("01:", d.Time);
            ontime.Toggle();
            Assert.True(Host.Until(() => h.Display.Tone == Tone.Paused));
            h.Controller.Ontime.Connect(new OntimeServer { Address = "127.0.0.12:4001" });
            // The second server's time is already past zero, so the display must show overtime:
            // Over tone, Danger bar and a leading minus.
            Assert.True(Host.Until(() => h.Display.Tone == Tone.Over && h.Display.BarTone == BarTone.Danger && h.Display.Time.StartsWith("-")));
        }
    }

    [Fact]
    public void FoundStagetimerIsSetUpShowsAndComesBackUntilOntimeIsChosen()
    {
        using (var stage = new Server("stagetimer", "127.0.0.23:1000", "room=R", "key=K", "name=Podium", "duration=300", "message=Bitte enden"))
        using (new Server("ontime", "127.0.0.15:4001"))
        {
            using (var h = new Host())
            {
                Prefs.Set("searchHosts", "127.0.0.23");
                using (Chooser(new List<string>(), "127.0.0.23"))
                {
                    h.Controller.SearchTimers();
                    Assert.True(Host.Until(() => Host.Open<StagetimerForm>() != null));
                }
                StagetimerForm form = Host.Open<StagetimerForm>();
                TextBox[] boxes = Host.All(form).OfType<TextBox>().ToArray();
                // Relies on the TextBox order Host.All gives: index 1 takes the room and index 2
                // the key.
                boxes[1].Text = "R";
                foreach (string key in new[] { "", "falsch", "K" })
                {
                    boxes[2].Text = key;
                    Host.Click(form, "Verbinden");
                    // An empty key is refused by the form itself, a wrong key by the server, and K
                    // connects.
                    Assert.True(Host.Until(() => Host.Shows(form, key == "" ? "Bitte Raum-ID" : key == "K" ? "Verbunden" : "abgelehnt")));
                }
                Assert.True(Host.Until(() => h.Display.Caption == "Podium" && h.Display.Message == "Bitte enden" && h.Display.Tone == Tone.Running));
                stage.Toggle();
                Assert.True(Host.Until(() => h.Display.Tone == Tone.Paused));
            }
            // fresh: false keeps the stored source settings, so this second host must reconnect to
            // Stagetimer on its own.
            using (var h = new Host(fresh: false))
            {
                Controller c = h.Controller;
                Assert.True(Host.Until(() => c.Stagetimer.Connected));
                c.Ontime.Connect(new OntimeServer { Address = "127.0.0.15" });
                // Connecting Ontime must turn Stagetimer off.
                Assert.True(Host.Until(() => c.Ontime.Connected && !c.Stagetimer.Enabled));
                c.UseInternalTimer();
                // Writing ontimeEnabled straight to the preferences must not switch the source
                // back; SourceLine still names the internal timer.
                Prefs.Set("ontimeEnabled", true);
                Assert.StartsWith("Interner Timer", c.SourceLine);
            }
        }
    }
}
