// Stand-in for the practice software (the host program). Under Mono no WM_COPYDATA can reach the
// connector's window from another process, so this plays the host in-process: it registers its
// own window title with the user32 stand-in, runs the connector's start-up (settings, background
// cycles), feeds each command line read from standard input to the dispatcher that the main
// window's WndProc calls, and prints each reply it receives as "code<TAB>text".
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace host
{
    static class Host
    {
        delegate IntPtr WndProc(IntPtr hwnd, uint msg, UIntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr stubRegisterWindow(string title, WndProc proc);

        static readonly WndProc receive = Receive;

        static IntPtr Receive(IntPtr hwnd, uint msg, UIntPtr wParam, IntPtr lParam)
        {
            if (msg != lorrotro.cdHandler.WM_COPYDATA) return IntPtr.Zero;
            var cds = (lorrotro.cdHandler.COPYDATASTRUCT)Marshal.PtrToStructure(lParam, typeof(lorrotro.cdHandler.COPYDATASTRUCT));
            string text = Marshal.PtrToStringUni(cds.lpData, cds.cbData / 2).TrimEnd('\0');
            lock (receive) Console.WriteLine(cds.dwData.ToInt64() + "\t" + text);
            return (IntPtr)1;
        }

        static int Main(string[] args)
        {
            Console.OutputEncoding = new System.Text.UTF8Encoding(false);
            stubRegisterWindow(args.Length > 0 ? args[0] : "HOST", receive);
            lorrotro.Program.startup();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim() == "" || line.StartsWith("#")) continue;
                Thread handler = lorrotro.commandDispatcher.dispatch(line.Trim());
                if (handler == null) Console.WriteLine("-\tismeretlen func: " + line.Trim());
                else handler.Join();
            }
            return 0;
        }
    }
}
