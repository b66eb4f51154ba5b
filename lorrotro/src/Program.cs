/*
 * Entry point: reads the settings and starts the background cycles before the main window runs on
 * this STA thread.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using eeszt;

namespace lorrotro
{
    public static class Program
    {
        [STAThread]
        static void Main()
        {
            // Runs first because the Form2 constructor reads vars.
            startup();
            Application.EnableVisualStyles();
            Application.Run(new Form2());
        }

        /// <summary>
        /// Reads the settings and starts the background cycles that they switch on.
        /// </summary>
        public static void startup()
        {
            vars.setvars();
            if (vars.NAVThreadOperator) startCycle(NAVThread.invoiceAutoStatusCheck);
            if (vars.medioUploader) startCycle(() => new medioUpload().checkCycle());
            if (vars.NNKUpload) startCycle(nnkupload.checkCycle);
            // The rss cycle starts whatever the settings say.
            startCycle(rss.checkCycle);
        }

        static void startCycle(ThreadStart cycle)
        {
            Thread t = new Thread(cycle);
            // Background threads do not keep the process alive once the window closes.
            t.IsBackground = true;
            t.Start();
        }
    }
}
