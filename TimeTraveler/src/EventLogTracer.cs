/*
 * Writes diagnostic messages to the Windows event log under the component name and, when a
 * TraceForm was supplied, mirrors them to that form. Log goes to both targets, Trace only to the
 * form, so with the one-argument constructor Trace and ShowHideForm do nothing.
 */
namespace TimeTraveler
{
    using System;
    using System.Diagnostics;

    public class Tracer
    {
        string m_componentName;
        TraceForm m_traceForm;

        public Tracer(string componentName, TraceForm traceForm)
        {
            m_componentName = componentName;
            m_traceForm = traceForm;
        }
        public Tracer(string componentName)
        {
            m_componentName = componentName;
        }

        /// <summary>
        /// Names share values, so Debug, Verbose, MethodCall, FileAndConsole and FileOnly log
        /// exactly as Info, and Exception as Error; ToString on a shared value may yield any name
        /// holding it.
        /// </summary>
        public enum TraceType
        {
            Info = 0,
            Warning,
            Error,
            // Names callers use, at the level they mean.
            Debug = Info,
            Verbose = Info,
            MethodCall = Info,
            FileAndConsole = Info,
            FileOnly = Info,
            Exception = Error
        };

        /// <summary>
        /// Maps the three base levels to event log entry types; any other numeric value falls back
        /// to Error.
        /// </summary>
        private System.Diagnostics.EventLogEntryType EventType(TraceType traceType)
        {
            switch (traceType)
            {
                case TraceType.Info:
                    return EventLogEntryType.Information;
                case TraceType.Warning:
                    return EventLogEntryType.Warning;
                case TraceType.Error:
                    return EventLogEntryType.Error;
            }
            return EventLogEntryType.Error;
        }

        public void Log(string message, TraceType traceType)
        {
            // Only the event log text gets the time prefix; the form receives the bare message.
            string entryText = DateTime.Now.ToLongTimeString() + ": " + message;
            EventLog.WriteEntry(m_componentName, entryText, EventType(traceType));
            if (m_traceForm != null)
            {
                m_traceForm.Trace(traceType.ToString(), message);
            }
        }

        public void Log(string message, string callStack, TraceType traceType)
        {
            // The event log entry puts message and call stack on separate lines, while the form
            // shows the call stack in its location column.
            string entryText = DateTime.Now.ToLongTimeString() + ": " + message + "\r\n";
            entryText += callStack;
            
            EventLog.WriteEntry(m_componentName, entryText, EventType(traceType));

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

        public void ShowHideForm()
        {
            if (m_traceForm != null)
            {
                m_traceForm.ToggleCloak();
            }
        }
    }
}
