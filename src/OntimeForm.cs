/*
 * Dialog for typing an Ontime address by hand and connecting or disconnecting the client; a label
 * shows the client's status line. The address is used as typed, and OntimeClient.Url adds the
 * default port when none is given.
 */
using System.Windows.Forms;

namespace PowerpointTimeroverlay
{
    /// <summary>Sets up the Ontime server by hand.</summary>
    internal class OntimeForm : Form
    {
        public OntimeForm(OntimeClient client)
        {
            // Starts with the address stored in Prefs.
            var address = new TextBox { Width = 300, Text = client.Address };
            Label status = UI.Text(string.Empty);
            Label hint = UI.Text(string.Empty);
            UI.Setup(this, "Ontime einrichten", UI.Column(
                UI.Text("Adresse des Ontime-Servers (z. B. 192.168.1.20 oder server:4001):"), address,
                UI.Row(UI.Button("Verbinden", () =>
                    {
                        string a = address.Text.Trim();
                        // An empty entry shows a hint and changes nothing; any other entry clears
                        // the hint.
                        hint.Text = a.Length == 0 ? L10n.T("Bitte eine Adresse eingeben.") : string.Empty;
                        // The typed text serves as both address and label, because no search
                        // supplied a name.
                        if (a.Length > 0) client.Connect(new OntimeServer { Address = a, Label = a });
                    }),
                    UI.Button("Trennen", client.Disconnect), UI.Button("Schließen", Close)),
                hint, status));
            // The delegate given to UI.Follow copies the client's current status line into the
            // label.
            UI.Follow(this, () => status.Text = client.Status);
        }
    }
}
