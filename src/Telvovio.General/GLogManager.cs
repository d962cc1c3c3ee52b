using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Telvovio.General
{
    public enum GLogLevel
    {
        Info,
        Error
    }

    public interface IGLogger
    {
        void Log(GLogLevel level, string message);
    }

    /// <summary>
    /// Správce loggerů; logger zapisuje úroveň, jméno a zprávu do System.Diagnostics.Trace
    /// </summary>
    public static class GLogManager
    {
        /// <summary>
        /// Logger pojmenovaný podle třídy, jejíž statické pole o něj žádá
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IGLogger CurrentClassLogger()
        {
            return new GTraceLogger(new StackFrame(1, false).GetMethod().DeclaringType.FullName);
        }

        private class GTraceLogger : IGLogger
        {
            private readonly string m_name;

            public GTraceLogger(string name)
            {
                m_name = name;
            }

            public void Log(GLogLevel level, string message)
            {
                Trace.WriteLine(level + " " + m_name + ": " + message);
            }
        }
    }
}
