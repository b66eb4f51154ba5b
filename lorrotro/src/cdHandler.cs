/*
 * Sends handler replies to another window and defines the WM_COPYDATA layout that Form2 also uses
 * to decode incoming commands. Each reply copies the text into unmanaged memory that lives only
 * until SendMessage returns. Any failure, including a missing window, goes to the error log
 * instead of the caller.
 */
using System;
using System.Runtime.InteropServices;
using eeszt;

namespace lorrotro
{
    /// <summary>
    /// Reply codes of the referral (BEU) handlers.
    /// </summary>
    public enum CommThreadActionEnum
    {
        cte_eeBeuEsztSearch = 401,
        cte_eeBeuEsztUplo = 402,
        cte_eeBeuEsztDele = 403
    }

    /// <summary>
    /// Sends a handler's answer to the practice software's window: the window is found by its
    /// title and gets a WM_COPYDATA with the code in dwData and the text as UTF-16.
    /// </summary>
    public static class cdHandler
    {
        public const int WM_COPYDATA = 0x004A;

        /// <summary>
        /// Sequential layout follows the Win32 COPYDATASTRUCT field order, so Marshal reads and
        /// writes it as the system passes it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        [DllImport("user32.dll", EntryPoint = "FindWindowW", CharSet = CharSet.Unicode)]
        static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll", EntryPoint = "SendMessageW")]
        static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, ref COPYDATASTRUCT lParam);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        public static void sendCdMessage(string wTitle, CommThreadActionEnum code, string msg)
        {
            sendCdMessage(wTitle, (int)code, msg);
        }

        /// <summary>
        /// The caller gets no sign of failure; only the error log records it, with the code.
        /// </summary>
        public static void sendCdMessage(string wTitle, int code, string msg)
        {
            IntPtr text = IntPtr.Zero;
            try
            {
                IntPtr hWnd = FindWindow(null, wTitle);
                if (hWnd == IntPtr.Zero) throw new Exception("Az ablak nem található: " + wTitle);
                text = Marshal.StringToHGlobalUni(msg);
                COPYDATASTRUCT cds = new COPYDATASTRUCT();
                cds.dwData = (IntPtr)code;
                // Length plus the terminating null, two bytes each: "OK-" gives 8.
                cds.cbData = (msg.Length + 1) * 2;
                cds.lpData = text;
                // SendMessage returns only after the receiving window has handled the message, so
                // the text is freed in finally only after its use.
                SendMessage(hWnd, WM_COPYDATA, IntPtr.Zero, ref cds);
            }
            catch (Exception ex)
            {
                errorLog.writeError("sendCdMessage", code + " " + ex.Message);
            }
            finally
            {
                if (text != IntPtr.Zero) Marshal.FreeHGlobal(text);
            }
        }
    }
}
