/*
 * Writes messages to the Windows Application event log under a source name given at construction,
 * and makes every event log call through SharePoint's elevated-privileges wrapper. The constructor
 * registers the source if it is missing and keeps an EventLog bound to it. The public methods
 * choose an entry type and pass through one private writer that shortens the text and writes it.
 */
using System;
using System.Diagnostics;
using Microsoft.SharePoint;

namespace HarePoint.Diagnostics
{
    public class LogOS
    {
        private string _source;
        private EventLog _eventLog;

        public LogOS(string source)
        {
            _source = source;
            Microsoft.SharePoint.SPSecurity.CodeToRunElevated work = null;
            if (work == null) work = () =>
                {
                    if (!EventLog.SourceExists(source))
                        EventLog.CreateEventSource(source, "Application");
                    // Write relies on the _eventLog set here, and records nothing while it is
                    // null.
                    _eventLog = new EventLog { Source = source };
                };

            Microsoft.SharePoint.SPSecurity.RunWithElevatedPrivileges(work);


        }

        private void Write(string message, EventLogEntryType eventType)
        {
            Microsoft.SharePoint.SPSecurity.RunWithElevatedPrivileges(() =>
                {
                    try
                    {
                        // Entries are cut to at most MAX_LENGTH characters, and a shorter message
                        // is written whole.
                        const int MAX_LENGTH = 12480 + 19;
                        if (_eventLog != null) _eventLog.WriteEntry(message.Substring(0, Math.Min(message.Length, MAX_LENGTH)), eventType);
                    }
                    catch (Exception ex)
                    {
                        // If the write itself fails, an Error entry holding only that exception's
                        // text is written instead.
                        if (_eventLog != null) _eventLog.WriteEntry(ex.Message, EventLogEntryType.Error);
                    }
                });
        }

        public void WriteInformation(string message)
        {
            Write(message, EventLogEntryType.Information);
        }


        public void WriteError(string message)
        {
            WriteError(message, (Exception)null);
        }

        /// <summary>
        /// With no exception, the message is followed by the stack trace captured here, so the
        /// caller's frames appear. With one, it is followed by the exception's message and its own
        /// stack trace. If capturing the trace fails, the trace is left empty.
        /// </summary>
        public void WriteError(string message, Exception exception)
        {
            var strTrace = "";
            try
            {
                strTrace = new StackTrace().ToString();
            }
            catch
            {
            }

            Write(message +
                (exception == null ? Environment.NewLine + strTrace : (Environment.NewLine + exception.Message + Environment.NewLine + exception.StackTrace))
                , EventLogEntryType.Error);
        }
    }
}
