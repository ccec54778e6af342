/*
 * Shows trace messages in a grid that keeps the latest 100 rows. Trace may be called from any
 * thread: it drops the message while the form is hidden, and otherwise queues LocalTrace on the
 * form's UI thread with BeginInvoke, which adds the row. ToggleCloak shows or hides the form and
 * so turns collection on or off.
 */
namespace TimeTraveler
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Forms;
    using System.ServiceProcess;
    using System.Diagnostics;

    public partial class TraceForm : Form
    {
        private delegate void InvokeDelegate(object arg);

        private uint m_traceCounter = 0;
        private struct TraceObject
        {
            public string m_severity;
            public string m_location;
            public string m_message;
        };
        public TraceForm():base()
        {
            // The form starts hidden, so traces are discarded until ToggleCloak shows it.
            this.Visible = false;
            InitializeComponent();
        }

        public void Trace(string message)
        {
            Trace("Info", "", message);
        }

        public void Trace(string severity, string message)
        {
            Trace(severity, "", message);
        }

        public void Trace(string severity, string location, string message)
        {
            if (!Visible)
            {
                return;
            }
            TraceObject traceObject;
            traceObject.m_severity = severity;
            traceObject.m_location = location;
            traceObject.m_message = message;
            // BeginInvoke returns at once; the struct is boxed, so LocalTrace gets its own copy on
            // the UI thread.
            this.BeginInvoke(new InvokeDelegate(LocalTrace), traceObject);
        }

        private void LocalTrace(object arg)
        {
            TraceObject traceObject = (TraceObject)arg;
            try
            {
                // Removing the oldest row first caps the grid at 100; the counter keeps rising, so
                // the 101st trace drops row Id 1 and adds Id 101.
                if (m_view.Rows.Count == 100)
                {
                    m_view.Rows.Remove(m_view.Rows[0]);
                }
                DataGridViewRow row = new DataGridViewRow();
                row.CreateCells(m_view);
                m_traceCounter++;
                row.Cells[0].Value = m_traceCounter.ToString();
                row.Cells[1].Value = traceObject.m_severity;
                row.Cells[2].Value = traceObject.m_location;
                row.Cells[3].Value = traceObject.m_message;
                m_view.Rows.Add(row);

                // Scrolls so the newest row is visible; any exception while adding the row is
                // swallowed and that trace is lost.
                m_view.FirstDisplayedCell = row.Cells[0];
            }
            catch (Exception)
            { }
        }
        public void ToggleCloak()
        {
            if (Visible)
            {
                Visible = false;
            }
            else
            {
                Visible = true;
            }
        }
    }
}
