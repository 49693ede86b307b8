/*
 * Dialog that shows whether the copy is licensed or how much trial time is left, and sends a typed
 * key to the licence server. The server's reply, or a hint for an empty key, appears below the
 * buttons.
 */
using System.Windows.Forms;

namespace PowerpointTimeroverlay
{
    /// <summary>Shows the trial state and sends a licence key to the licence server.</summary>
    internal class RegistrationForm : Form
    {
        public RegistrationForm(LicenseManager license)
        {
            Label state = UI.Text(string.Empty);
            Label answer = UI.Text(string.Empty);
            var key = new TextBox { Width = 360 };
            UI.Setup(this, "Registrierung", UI.Column(
                UI.Title("Timeroverlay registrieren"), state,
                UI.Text("Lizenzschlüssel:"), key,
                UI.Row(UI.Button("Registrieren", () => answer.Text = key.Text.Trim().Length == 0
                        ? L10n.T("Bitte einen Lizenzschlüssel eingeben.") : license.Register(key.Text.Trim())),
                    UI.Button("Schließen", Close)),
                answer));
            // Checked in order: a licence, then an ended trial, then the minutes left.
            UI.Follow(this, () => state.Text = license.IsLicensed ? L10n.T("Diese Kopie ist registriert.")
                : license.TrialEnded ? L10n.T("Die Testzeit ist abgelaufen. Bitte registrieren Sie das Add-in.")
                : L10n.T("Testversion: noch %d Minuten Timer-Fenster", license.MinutesLeft));
        }
    }
}
