/*
 * Modal dialog that lists the found timers by label and preselects one; the caller shows it and,
 * after OK, reads Choice as an index into the list it passed in. Double-clicking an entry also
 * closes the dialog with OK.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace PowerpointTimeroverlay
{
    /// <summary>Modal list of the timers the search found; Choice is the chosen index.</summary>
    internal class ChooserForm : Form
    {
        private readonly ListBox list = new ListBox { Width = 420, Height = 140 };

        /// <summary>
        /// -1 when no entry is selected, for example when the constructor was given -1.
        /// </summary>
        public int Choice { get { return list.SelectedIndex; } }

        public ChooserForm(List<string> items, int selected)
        {
            list.Items.AddRange(items.ToArray());
            list.SelectedIndex = selected;
            list.DoubleClick += (s, e) => { DialogResult = DialogResult.OK; };
            Button ok = UI.Button("OK", () => DialogResult = DialogResult.OK);
            Button cancel = UI.Button("Abbrechen", () => DialogResult = DialogResult.Cancel);
            UI.Setup(this, "Timer gefunden", UI.Column(
                UI.Text("Im Netzwerk wurden Timer gefunden. Welcher soll im Timer-Fenster erscheinen?"),
                list, UI.Row(ok, cancel)));
            // Enter confirms and Escape cancels, matching the two buttons.
            AcceptButton = ok;
            CancelButton = cancel;
        }
    }
}
