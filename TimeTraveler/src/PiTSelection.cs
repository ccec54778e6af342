using System;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TimeTraveler
{
    /// <summary>
    /// This class ties together the various pieces of the PiT selection process.
    /// </summary>
    public class PiTSelection
    {
        /// <summary>
        /// Notification delegate for PiT selection changes.
        /// </summary>
        /// <param name="sender"></param>
        public delegate void SelectionChangedEventHandler(object sender);
        /// <summary>
        /// Notification event for PiT selection changes.
        /// </summary>
        public event SelectionChangedEventHandler SelectionChanged;
        /// <summary>
        /// Informs about selection changes.
        /// </summary>
        protected virtual void OnSelectionChanged()
        {
            // With no subscribers the event is null, so it is checked before raising.
            if (SelectionChanged != null)
                SelectionChanged(this);
        }
        /// <summary>
        /// Gets or sets which point-in-time is selected.
        /// </summary>
        public int Selection
        {
            get { return m_selection; }
            // Listeners are notified on every assignment, even when the new index equals the old
            // one.
            set { m_selection = value; OnSelectionChanged(); }
        }
        // the index to the selected PiT, -1 when none is selected
        private int m_selection = -1;

        /// <summary>
        /// Constructor.
        /// </summary>
        public PiTSelection()
        {
        }

        /// <summary>
        /// Resets the currently selected PiT.
        /// In effect, it restores it to normal operations.
        /// </summary>
        public void Reset()
        {
            // Goes through the property so listeners also hear about the reset.
            Selection = -1;
        }

        private const string c_registryKey = "Software\\TelvoRa\\TimeTraveler";
        private const string c_registryValue = "TimeSelection";
        static private ComponentResourceManager s_resources = null;
        static private Tracer s_tracer = null;

        /// <summary>
        /// Static constructor.
        /// </summary>
        static PiTSelection()
        {
            // application resources collection used for error reporting, etc.
            s_resources = new ComponentResourceManager(typeof(TimeTraveler));

            // tracing object for debug messages and error reporting
            s_tracer = new Tracer(s_resources.GetString("ProductName"));
        }

        /// <summary>
        /// Persists the current selection to the registry.
        /// </summary>
        /// <param name="path">the path to the snapshot/folder to persist</param>
        public void Persist(string path)
        {
            try
            {
                // CreateSubKey opens the key if it exists and creates it otherwise, so the first
                // save also works.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(c_registryKey))
                if (key != null)
                {
                    // -1 is the "none selected" marker, so persisting it removes the stored value
                    // instead of writing -1 or an empty path.
                    if (Selection == -1)
                    {
                        // DeleteValue throws when the value is absent, so it is only called after
                        // GetValue finds one.
                        if (key.GetValue(c_registryValue) != null)
                            key.DeleteValue(c_registryValue);
                    }
                    else
                        key.SetValue(c_registryValue, path);
                }
            }
            catch (Exception ex)
            {
                // Registry failures are only logged as warnings; the caller never sees an
                // exception and the selection in memory stays as it was.
                s_tracer.Log(
                    string.Format(s_resources.GetString("LogException"), ex.Message),
                    ex.StackTrace, Tracer.TraceType.Warning);
            }
        }
    }
}
