/*
 * Formats one diagnostic line as "type: message", optionally led by the local time, and writes it
 * to the Trace listeners; ImageManagementBase logs DISM start failures through it.
 */
using System;
using System.Diagnostics;
using System.Globalization;

namespace Norrano.Diagnostics
{
    #region DebugConsole
    /// <summary>
    /// Writes diagnostic lines to the trace listeners (the debugger's output window).
    /// </summary>
    public static class DebugConsole
    {
        public static void WriteLine(string message, EventLogEntryType entryType, bool showTime)
        {
            string line = string.Format(CultureInfo.InvariantCulture, "{0}: {1}", entryType, message);
            //
            if (showTime)
            {
                // Prepended last, so the time comes before the type.
                line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ", CultureInfo.InvariantCulture) + line;
            }
            //
            Trace.WriteLine(line);
        }
    }
    #endregion
}
