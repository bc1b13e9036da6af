using System;
using System.Diagnostics;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;

namespace HarePoint.Diagnostics
{
    class LogOS : IDisposable
    {
        private EventLog eventLog;

        private bool disposed;

        public LogOS(string source)
        {
            try
            {
                SPSecurity.RunWithElevatedPrivileges(new SPSecurity.CodeToRunElevated(delegate()
                {
                    try
                    {
                        if (!EventLog.SourceExists(source))
                            EventLog.CreateEventSource(source, "Application");
                        eventLog = new EventLog { Source = source };
                    }
                    catch { }
                }));
            }
            catch { }
        }

        public void Write(string message, EventLogEntryType eventType)
        {
            try
            {
                SPSecurity.RunWithElevatedPrivileges(new SPSecurity.CodeToRunElevated(delegate()
                {
                    try
                    {
                        if (eventLog != null)
                            eventLog.WriteEntry(message, eventType);
                    }
                    catch { }
                }));
            }
            catch { }
        }
        public void WriteInformation(string information)
        {
            Write(information, EventLogEntryType.Information);
        }
        public void WriteError(string error)
        {
            WriteError(error, null);
        }
        public void WriteError(string message, Exception exception)
        {
            Write(message + Environment.NewLine + (exception == null ?
                Environment.StackTrace : exception.ToString()),
                EventLogEntryType.Error);
        }

        public void Dispose()
        {
            if (disposed)
                return;
            if (eventLog != null)
                eventLog.Dispose();
            GC.SuppressFinalize(this);
            disposed = true;
        }
    }
}
