/*
 * Settings dialog showing the timer source and PowerPoint state as reported by the Controller.
 * Each button hands a Controller method to UI.Button, and UI.Follow gets a delegate that refreshes
 * the two status lines and the source colour. The check box is tied to the prefs key autoShow,
 * with true as its default.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PowerpointTimeroverlay
{
    /// <summary>The settings dialog; its lines follow the controller's state while it is open.</summary>
    internal class SettingsForm : Form
    {
        public SettingsForm(Controller c)
        {
            Label source = UI.Text(string.Empty);
            Label powerPoint = UI.Text(string.Empty);
            UI.Setup(this, "Einstellungen", UI.Column(
                UI.Title("Timeroverlay"),
                UI.Group("Zeitquelle", UI.Column(source,
                    UI.Row(UI.Button("Timer im Netzwerk suchen", c.SearchTimers),
                        UI.Button("Ontime einrichten …", c.ShowOntimeSetup),
                        UI.Button("Stagetimer einrichten …", c.ShowStagetimerSetup)),
                    UI.Button("Internen Timer verwenden", c.UseInternalTimer))),
                UI.Group("PowerPoint", UI.Column(powerPoint,
                    UI.Check("Bei Präsentation einblenden", "autoShow", true))),
                UI.Row(UI.Button("Registrierung …", c.ShowRegistration), UI.Button("Schließen", Close))));
            // Reads only properties of the Controller, so the labels show whatever state it
            // reports when the delegate runs.
            UI.Follow(this, () =>
            {
                source.Text = c.SourceLine;
                // When the Controller reports the source as not OK, the source line turns red.
                source.ForeColor = c.SourceOK ? SystemColors.ControlText : Color.Firebrick;
                powerPoint.Text = c.PowerPointLine;
            });
        }
    }
}
