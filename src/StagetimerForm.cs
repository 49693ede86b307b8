/*
 * Dialog for entering a Stagetimer server, room ID and API key, and for connecting or
 * disconnecting the client. Connecting saves the three values to Prefs through the client's
 * properties, then starts polling through Connect. A label shows the client's status line.
 */
using System.Windows.Forms;

namespace PowerpointTimeroverlay
{
    /// <summary>Sets up the Stagetimer server, room ID and API key by hand.</summary>
    internal class StagetimerForm : Form
    {
        public StagetimerForm(StagetimerClient client)
        {
            // The fields start with the stored values; the server field shows the cloud address
            // when none is stored.
            var server = new TextBox { Width = 360, Text = client.Server };
            var room = new TextBox { Width = 360, Text = client.RoomID };
            var key = new TextBox { Width = 360, Text = client.ApiKey };
            Label status = UI.Text(string.Empty);
            Label hint = UI.Text(string.Empty);
            UI.Setup(this, "Stagetimer einrichten", UI.Column(
                UI.Text("Server (Stagetimer-Cloud oder Adresse der Desktop-App):"), server,
                UI.Text("Raum-ID:"), room, UI.Text("API-Schlüssel:"), key,
                UI.Row(UI.Button("Verbinden", () =>
                    {
                        // Room ID and key are both required, while the server may be left empty.
                        bool complete = room.Text.Trim().Length > 0 && key.Text.Trim().Length > 0;
                        hint.Text = complete ? string.Empty : L10n.T("Bitte Raum-ID und API-Schlüssel eingeben.");
                        if (!complete) return;
                        // An empty server field falls back to the cloud server.
                        client.Server = server.Text.Trim().Length > 0 ? server.Text.Trim() : StagetimerClient.CloudServer;
                        // Each setter writes to Prefs at once, so all three values are stored
                        // before Connect starts a poll that reads them.
                        client.RoomID = room.Text.Trim();
                        client.ApiKey = key.Text.Trim();
                        client.Connect();
                    }),
                    UI.Button("Trennen", client.Disconnect), UI.Button("Schließen", Close)),
                hint, status));
            // The delegate given to UI.Follow copies the client's current status line into the
            // label.
            UI.Follow(this, () => status.Text = client.Status);
        }
    }
}
