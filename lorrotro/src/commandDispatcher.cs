using System;
using System.Reflection;
using System.Threading;
using eeszt;

namespace lorrotro
{
    /// <summary>
    /// Runs the eesztCommandThread handler that the message's func key names, on a thread of its
    /// own; the handler gets the whole message.
    /// </summary>
    public static class commandDispatcher
    {
        public static Thread dispatch(string msg)
        {
            string func = eesztCommandThread.getStringParam(msg, "func").Trim();
            MethodInfo handler = func == "" ? null : typeof(eesztCommandThread).GetMethod(func, BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(string) }, null);
            if (handler == null)
            {
                errorLog.writeError("commandDispatcher", "Ismeretlen func: " + msg);
                return null;
            }
            Thread t = new Thread(() =>
            {
                try { handler.Invoke(null, new object[] { msg }); }
                catch (Exception ex) { errorLog.writeError(func, ex.ToString()); }
            });
            t.IsBackground = true;
            t.Start();
            return t;
        }
    }
}
