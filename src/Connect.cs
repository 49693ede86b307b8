/*
 * Exposes the add-in to Office as a COM object: the host calls OnConnection to build a Controller,
 * OnStartupComplete to start it and OnDisconnection to shut it down and drop references.
 * GetCustomUI returns ribbon XML whose callback names are looked up on this class's public
 * methods. The toggle and button callbacks read the clicked control's Id by late binding and
 * dispatch to the Controller. The ribbon object passed to OnRibbonLoad is kept so the Controller
 * can request a redraw through Invalidate, and every callback returns a neutral value when the
 * Controller failed to build.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using Extensibility;
using IRibbonExtensibility = Microsoft.Office.Core.IRibbonExtensibility;

namespace PowerpointTimeroverlay
{
    /// <summary>
    /// COM-visible with a fixed Guid and ProgId so the host can create it, and AutoDispatch so the
    /// ribbon callbacks named in the XML can be called by name through IDispatch.
    /// </summary>
    [ComVisible(true)]
    [Guid("5E0B3D1C-7A4F-4C2E-9B61-3F8D2A7C0E54")]
    [ProgId("fenvavia.PowerpointTimeroverlay")]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    public class Connect : IDTExtensibility2, IRibbonExtensibility
    {
        private Controller controller;
        /// <summary>
        /// Held as a plain object and called by reflection; null until OnRibbonLoad runs and again
        /// after disconnection.
        /// </summary>
        private object ribbon;

        public void OnConnection(object application, int connectMode, object addInInst, ref Array custom)
        {
            // If the Controller constructor throws, controller stays null and every later callback
            // checks for null, so the add-in loads but does nothing.
            try
            {
                // The callback reads ribbon only when it runs, so it still works although
                // OnRibbonLoad sets ribbon after this point.
                controller = new Controller(application, () => Invalidate());
            }
            catch (Exception)
            {
                controller = null;
            }
        }

        public void OnStartupComplete(ref Array custom)
        {
            if (controller != null) controller.StartupComplete();
        }

        public void OnDisconnection(int removeMode, ref Array custom)
        {
            if (controller != null) controller.Shutdown();
            // Clearing both fields sends any late ribbon callback into its null branch instead of
            // into a shut-down Controller.
            controller = null;
            ribbon = null;
        }

        public void OnAddInsUpdate(ref Array custom) { }
        public void OnBeginShutdown(ref Array custom) { }

        private void Invalidate()
        {
            // Before OnRibbonLoad there is nothing to refresh.
            if (ribbon == null) return;
            try
            {
                // Invalidate makes the host query getPressed and getLabel again, so the Show
                // toggle and the Register label follow Controller state; failures are ignored.
                ribbon.GetType().InvokeMember("Invalidate",
                    BindingFlags.InvokeMethod, null, ribbon, null);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Escapes the translated text for XML so a quote, ampersand or angle bracket in a
        /// translation cannot break the single-quoted attributes it is spliced into.
        /// </summary>
        private static string X(string key) => SecurityElement.Escape(L10n.T(key));

        public string GetCustomUI(string ribbonID)
        {
            // The control ids here must match the case labels in GetPressed, OnToggle and
            // OnButton, because both toggles and all three buttons share one callback each and are
            // told apart only by id.
            return "<customUI xmlns='http://schemas.microsoft.com/office/2009/07/customui' onLoad='OnRibbonLoad'>\n" +
"  <ribbon><tabs><tab id='PowerpointTimeroverlayTab' label='Timeroverlay'>\n" +
"    <group id='TimerGroup' label='Timer'>\n" +
"      <toggleButton id='Show' label='" + X("Timer-Fenster") + "' size='large' imageMso='SlideShowFromBeginning'\n" +
"        screentip='" + X("Timer-Fenster anzeigen oder schließen") + "'\n" +
"        supertip='" + X("Während der Bildschirmpräsentation erscheint das Timer-Fenster automatisch über der Referentenansicht.") + "'\n" +
"        getPressed='GetPressed' onAction='OnToggle'/>\n" +
"      <toggleButton id='Auto' label='" + X("Bei Präsentation einblenden") + "' size='large' imageMso='SlideShowUseRehearsedTimings'\n" +
"        getPressed='GetPressed' onAction='OnToggle'/>\n" +
"    </group>\n" +
"    <group id='SetupGroup' label='" + X("Einrichten") + "'>\n" +
"      <button id='Settings' label='" + X("Einstellungen …") + "' size='large' imageMso='PropertySheet' onAction='OnButton'/>\n" +
"      <button id='Search' label='" + X("Timer im Netzwerk suchen") + "' size='large' imageMso='FindDialog' onAction='OnButton'/>\n" +
"      <button id='Register' getLabel='GetLabel' size='large' imageMso='FileDocumentEncrypt' onAction='OnButton'/>\n" +
"    </group>\n" +
"  </tab></tabs></ribbon>\n</customUI>";
        }

        public void OnRibbonLoad(object ribbonUI) { ribbon = ribbonUI; }

        /// <summary>
        /// An empty string on failure matches no case, so the callbacks fall through to their
        /// defaults.
        /// </summary>
        private static string Id(object control)
        {
            try
            {
                return (string)control.GetType().InvokeMember("Id",
                    BindingFlags.GetProperty, null, control, null);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        public bool GetPressed(object control)
        {
            if (controller == null) return false;
            switch (Id(control))
            {
                // Reports the overlay's actual visibility, which also covers showing it
                // automatically during a slideshow.
                case "Show": return controller.Overlay.Visible;
                // The default true must match the one in Controller.ShouldShow, or the toggle
                // would disagree with the behaviour.
                case "Auto": return Prefs.GetBool("autoShow", true);
                default: return false;
            }
        }

        public void OnToggle(object control, bool pressed)
        {
            if (controller == null) return;
            switch (Id(control))
            {
                case "Show":
                    // ToggleOverlay flips the current state, so it is only called when the wanted
                    // state differs; if the overlay was already shown automatically and pressed is
                    // true, nothing happens.
                    if (pressed != controller.Overlay.Visible) controller.ToggleOverlay();
                    break;
                case "Auto": Prefs.Set("autoShow", pressed); break;
            }
        }

        public void OnButton(object control)
        {
            if (controller == null) return;
            switch (Id(control))
            {
                case "Settings": controller.ShowSettings(); break;
                case "Search": controller.SearchTimers(); break;
                case "Register": controller.ShowRegistration(); break;
            }
        }

        /// <summary>
        /// The label depends on license state; the Controller invalidates the ribbon when the
        /// registration form closes so this is asked again.
        /// </summary>
        public string GetLabel(object control)
        {
            return controller != null && controller.License.IsLicensed
                ? L10n.T("Registrierung …") : L10n.T("Registrieren …");
        }
    }
}
