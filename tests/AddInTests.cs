using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using PowerpointTimeroverlay;
using Xunit;

public class AddInTests
{
    [Fact]
    public void RibbonShowToggleAndCloseButtonFollowTheOverlay()
    {
        using (var h = new Host())
        {
            XElement ui = XElement.Parse(h.Form.AddIn.GetCustomUI(""));
            // Only direct children of a group are taken, and Assert.Equal compares the sequences
            // element by element, so the ribbon must list exactly these five ids in this order.
            Assert.Equal(new[] { "Show", "Auto", "Settings", "Search", "Register" }, ui.Descendants().Where(e => e.Parent.Name.LocalName == "group").Select(e => (string)e.Attribute("id")));
            h.Form.AddIn.OnToggle(Host.Ribbon("Show"), true);
            Assert.True(h.Form.AddIn.GetPressed(Host.Ribbon("Show")));
            // Closing the overlay by its ✕ must also release the ribbon toggle, so GetPressed has
            // to follow the overlay rather than the last OnToggle argument.
            Host.Click(h.Controller.Overlay, "✕");
            Assert.False(h.Form.AddIn.GetPressed(Host.Ribbon("Show")));
        }
    }

    [Fact]
    public void AutoShowFollowsTheShowUntilClosed()
    {
        using (var h = new Host())
        {
            OverlayForm overlay = h.Controller.Overlay;
            h.Show.Running = true;
            Assert.True(Host.Until(() => overlay.Visible));
            Host.Click(overlay, "✕");
            // The 600 ms wait returning false proves the overlay stays closed while the same show
            // keeps running.
            Assert.False(Host.Until(() => overlay.Visible, 600));
            h.Show.Running = false;
            // Until(() => false) never succeeds, so this only pumps messages for 400 ms with the
            // show off; the next start must show the overlay again, so a close lasts only until
            // the show ends.
            Host.Until(() => false, 400);
            h.Show.Running = true;
            Assert.True(Host.Until(() => overlay.Visible));
            h.Show.Running = false;
            Assert.True(Host.Until(() => !overlay.Visible));
            // With Auto switched off, a newly started show must leave the overlay hidden.
            h.Form.AddIn.OnToggle(Host.Ribbon("Auto"), false);
            h.Show.Running = true;
            Assert.False(Host.Until(() => overlay.Visible, 600));
        }
    }

    [Fact]
    public void TalkTimerStartsWithTheFirstClickAndFreezesAtTheEnd()
    {
        using (var h = new Host())
        {
            h.Show.Running = true;
            Assert.True(Host.Until(() => h.Display.Caption == "Vortragszeit – startet mit dem ersten Klick"));
            // Before the first click the time must stay at 00:00:00 for 1.2 s; setting Click to 1
            // below is what starts it.
            Assert.False(Host.Until(() => h.Display.Time != "00:00:00", 1200));
            h.Show.Window.View.Click = 1;
            Assert.True(Host.Until(() => h.Display.Time == "00:00:01"));
            h.Show.Running = false;
            // After the show ends the time must stay frozen at 00:00:01 for 1.2 s.
            Assert.False(Host.Until(() => h.Display.Time != "00:00:01", 1200));
        }
    }

    [Fact]
    public void SettingsFollowTheShowAndSetAutoShow()
    {
        using (var h = new Host())
        {
            h.Form.AddIn.OnButton(Host.Ribbon("Settings"));
            SettingsForm settings = Host.Open<SettingsForm>();
            h.Show.Running = true;
            h.Show.Window.View.Position = 3;
            Assert.True(Host.Until(() => Host.Shows(settings, "Präsentation läuft – Folie 3")));
            // Single throws unless the settings form holds exactly one CheckBox; unchecking it
            // must switch the ribbon's Auto toggle off.
            Host.All(settings).OfType<CheckBox>().Single().Checked = false;
            Assert.False(h.Form.AddIn.GetPressed(Host.Ribbon("Auto")));
        }
    }

    [Fact]
    public void OverlayGearAndMenuWorkAndClosingTheHostClosesFormsAndKeepsBounds()
    {
        // Not in a using block, because the host is disposed midway and its add-in is still called
        // afterwards.
        var h = new Host();
        OverlayForm overlay = h.Controller.Overlay;
        Host.Click(overlay, "⚙");
        overlay.Bounds = new Rectangle(10, 20, 300, 150);
        // The third menu entry is expected to move or resize the overlay away from the bounds just
        // set.
        overlay.ContextMenuStrip.Items[2].PerformClick();
        Assert.NotEqual(new Rectangle(10, 20, 300, 150), overlay.Bounds);
        overlay.Bounds = new Rectangle(30, 40, 250, 120);
        Assert.NotNull(Host.Open<SettingsForm>());
        h.Dispose();
        h.Form.AddIn.OnButton(Host.Ribbon("Settings"));
        Assert.Null(Host.Open<SettingsForm>());
        // A new host must restore the bounds set last before closing, 30,40,250,120, not the
        // earlier 10,20,300,150.
        using (var again = new Host())
            Assert.Equal(new Rectangle(30, 40, 250, 120), again.Controller.Overlay.Bounds);
    }

    [Fact]
    public void TimeAndTextRules()
    {
        // Seconds round up: 400 ms gives ceil(0.4)=1 s, "00:01"; 3600000 reaches the hour form
        // "1:00:00"; -400 gives ceil(-0.4)=0, so no minus sign; -65000 gives -65 s, "-01:05".
        Assert.Equal(new[] { "00:01", "59:59", "1:00:00", "00:00", "-01:05" }, new[] { 400, 3599000, 3600000, -400, -65000 }.Select(ms => TimeFormat.Format(ms)));
        // Placeholders are filled in order, %d with 3 and the first %@ with "a"; a placeholder
        // without an argument stays as written.
        Assert.Equal("Folie 3 auf a, %@", L10n.T("Folie %d auf %@, %@", 3, "a"));
    }
}
