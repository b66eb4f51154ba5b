using System;
using System.Diagnostics;
using System.IO;
using eeszt;

namespace lorrotro
{
    public static partial class eesztCommandThread
    {
        /// <summary>
        /// Writes a handler's failure to the error log with the identifiers of the organization
        /// and the user it ran for.
        /// </summary>
        public static void sendError(string function, string message, string browser, string organisaton, string userId)
        {
            errorLog.writeError(function, message + " (browser: " + browser + ", organisaton: " + organisaton + ", userId: " + userId + ")");
        }

        /// <summary>
        /// The program's own folder, where the installer puts the viewer.
        /// </summary>
        public static string getNordebexStartupDir(string wTitle)
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// Starts the viewer with the arguments and brings its window to the front.
        /// </summary>
        public static void startSpvInForeground(string exe, string args)
        {
            Process p = Process.Start(new ProcessStartInfo(exe, args) { WorkingDirectory = Path.GetDirectoryName(exe) });
            p.WaitForInputIdle(5000);
            cdHandler.SetForegroundWindow(p.MainWindowHandle);
        }
    }
}
