/*
 * Main window placed from the settings; it receives each command as WM_COPYDATA, decodes the
 * UTF-16 text and passes it to commandDispatcher, answering the sender at once.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using eeszt;

namespace lorrotro
{
    /// <summary>
    /// The connector's main window: the practice software sends its commands to it as
    /// WM_COPYDATA.
    /// </summary>
    public class Form2 : Form
    {
        public Form2()
        {
            Text = vars.applicationName;
            StartPosition = FormStartPosition.Manual;
            Location = new System.Drawing.Point(vars.form2X, vars.form2Y);
            Size = new System.Drawing.Size(360, 120);
            Controls.Add(new Label { Text = vars.applicationId + "\r\n" + vars.environment, Dock = DockStyle.Fill });
            // Creates the window handle now, so the window can receive messages even if it is
            // never shown.
            CreateHandle();
        }

        protected override void SetVisibleCore(bool value)
        {
            // Keeps the window hidden whenever vars.form2Visible is off, even when Application.Run
            // asks to show it.
            base.SetVisibleCore(vars.form2Visible && value);
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == cdHandler.WM_COPYDATA)
            {
                cdHandler.COPYDATASTRUCT cds = (cdHandler.COPYDATASTRUCT)Marshal.PtrToStructure(m.LParam, typeof(cdHandler.COPYDATASTRUCT));
                // cbData counts bytes, so 10 bytes give 5 UTF-16 characters; the sender's
                // terminating nulls are trimmed.
                commandDispatcher.dispatch(Marshal.PtrToStringUni(cds.lpData, cds.cbData / 2).TrimEnd('\0'));
                m.Result = (IntPtr)1;
                return;
            }
            base.WndProc(ref m);
        }
    }
}
