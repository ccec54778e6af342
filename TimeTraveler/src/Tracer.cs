/*
 * Records diagnostic messages from a named component. Log writes a time-stamped entry to the
 * Windows event log, using the component name as the event source, and also forwards the message
 * to a TraceForm when one was supplied. Trace forwards only to that form. The form can be set only
 * through the two-argument constructor; without it, Trace and ShowHideForm do nothing.
 */
using System.Windows.Forms;

namespace TimeTraveler
{
    using System;
    using System.Diagnostics;

    internal class Tracer
    {
        public enum TraceType
        {
            Info,
            Warning,
            Error
        }

        private string m_componentName;
        private TraceForm m_traceForm;

        /// <summary>
        /// The field copies the reference, so reassigning the caller's variable afterwards does not
        /// change which form this tracer uses.
        /// </summary>
        public Tracer(string componentName, ref TraceForm traceForm)
        {
            m_componentName = componentName;
            m_traceForm = traceForm;
        }

        public Tracer(string componentName)
        {
            m_componentName = componentName;
        }

        /// <summary>
        /// Any value outside the three members falls back to Error.
        /// </summary>
        private EventLogEntryType EventType(TraceType traceType)
        {
            switch (traceType)
            {
                case TraceType.Info:
                    return EventLogEntryType.Information;
                case TraceType.Warning:
                    return EventLogEntryType.Warning;
                case TraceType.Error:
                    return EventLogEntryType.Error;
                default:
                    return EventLogEntryType.Error;
            }
        }

        public void Log(string message, TraceType traceType)
        {
            // The time prefix goes only into the event log entry; the form receives the bare
            // message.
            String traceMessage = DateTime.Now.ToLongTimeString() + ": " + message;
            EventLog.WriteEntry(m_componentName, traceMessage, EventType(traceType));
            if (m_traceForm != null)
            {
                m_traceForm.Trace(traceType.ToString(), message);
            }
        }

        public void Log(string message, string callStack, TraceType traceType)
        {
            // The call stack follows the message after a CRLF, so a single event entry holds both.
            String traceMessage = DateTime.Now.ToLongTimeString() + ": " + message + "\r\n";
            traceMessage += callStack;
            EventLog.WriteEntry(m_componentName, traceMessage, EventType(traceType));
            if (m_traceForm != null)
            {
                m_traceForm.Trace(traceType.ToString(), callStack, message);
            }
        }

        public void Trace(string message, TraceType traceType)
        {
            if (m_traceForm != null)
            {
                m_traceForm.Trace(traceType.ToString(), message);
            }
        }

        public void Trace(string message, string callStack, TraceType traceType)
        {
            if (m_traceForm != null)
            {
                m_traceForm.Trace(traceType.ToString(), callStack, message);
            }
        }

        /// <summary>
        /// Visibility is switched by the form itself through ToggleCloak.
        /// </summary>
        public void ShowHideForm()
        {
            if (m_traceForm != null)
            {
                m_traceForm.ToggleCloak();
            }
        }

    }
}
