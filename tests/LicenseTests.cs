using System.Linq;
using System.Windows.Forms;
using PowerpointTimeroverlay;
using ServersStandIn;
using Xunit;

public class LicenseTests
{
    [Fact]
    public void TrialEndShowsDemoAndOpensRegistrationOnce()
    {
        // Starting two seconds short of TrialSeconds makes the trial run out shortly after the
        // overlay is shown.
        using (var h = new Host(trialUsed: LicenseManager.TrialSeconds - 2))
        {
            h.Form.AddIn.OnToggle(Host.Ribbon("Show"), true);
            Assert.True(Host.Until(() => h.Display.Time == "DEMO" && Host.Open<RegistrationForm>() != null));
            Host.Open<RegistrationForm>().Close();
            // Once closed, the registration window must not open again within 2.5 s.
            Assert.False(Host.Until(() => Host.Open<RegistrationForm>() != null, 2500));
        }
    }

    [Fact]
    public void KeysAreRefusedOrToldUnreachable()
    {
        var license = new Server("license", "127.0.0.17:8080");
        using (var h = new Host())
        {
            Prefs.Set("licenseServer", "http://127.0.0.17:8080/");
            h.Form.AddIn.OnButton(Host.Ribbon("Register"));
            RegistrationForm form = Host.Open<RegistrationForm>();
            Assert.True(Host.Shows(form, "noch 30 Minuten"));
            Host.Click(form, "Registrieren");
            Assert.True(Host.Shows(form, "Bitte einen Lizenzschlüssel eingeben."));
            Host.All(form).OfType<TextBox>().Single().Text = "ABCD-1234";
            Host.Click(form, "Registrieren");
            Assert.True(Host.Shows(form, "abgelehnt"));
            // A refused key must leave the ribbon's Register label unchanged.
            Assert.Equal("Registrieren …", h.Form.AddIn.GetLabel(Host.Ribbon("Register")));
            // Closing the listener makes the next attempt find no server on that address.
            license.Dispose();
            Host.Click(form, "Registrieren");
            Assert.True(Host.Shows(form, "nicht erreichbar"));
        }
    }
}
