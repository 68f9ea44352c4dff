// Working replacement of the NetDataLib network library, written from its callers in this engine:
// logging to standard output and the names of this computer.
using System;

namespace NetDataLib
{
    /// <summary>
    /// Writes timestamped lines to standard output; one line at a time from any thread.
    /// </summary>
    internal static class LogWriter
    {
        private static readonly object sLock = new object();

        internal static void Write(string level, string message, Exception e)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + message;
            if (e != null)
            {
                line += ": " + e.GetType().FullName + ": " + e.Message;
            }
            lock (sLock)
            {
                Console.Out.WriteLine(line);
                Console.Out.Flush();
            }
        }
    }

    /// <summary>
    /// Static log used by the audio set-up code.
    /// </summary>
    public static class Log
    {
        public static void Info(string message)
        {
            LogWriter.Write("INFO", message, null);
        }

        public static void Error(Exception e, string message)
        {
            LogWriter.Write("ERROR", message, e);
        }
    }

    /// <summary>
    /// The engine's trace and error log (a singleton).
    /// </summary>
    public class ClientWarningManager
    {
        private static readonly ClientWarningManager sThis = new ClientWarningManager();

        public static ClientWarningManager get()
        {
            return sThis;
        }

        public void reportTrace(string message)
        {
            LogWriter.Write("TRACE", message, null);
        }

        public void reportError(string message)
        {
            LogWriter.Write("ERROR", message, null);
        }

        public void reportException(Exception e, string message)
        {
            LogWriter.Write("ERROR", message, e);
        }
    }

    /// <summary>
    /// Names of this computer.
    /// </summary>
    public static class HostNameInfo
    {
        /// <summary>
        /// The name peers know this computer by, in discovery data and as the sender of packets.
        /// It is the computer name, as VoiceManager.getLocalMachineName gives it.
        /// </summary>
        public static string GetBonjourAndAliveDataName()
        {
            return GetActualComputerName();
        }

        /// <summary>
        /// The host name of this computer without a domain part, read anew on each call.
        /// </summary>
        public static string GetActualComputerName()
        {
            return Environment.MachineName;
        }
    }
}
