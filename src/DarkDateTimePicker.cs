using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MibeFen
{
    public class DarkDateTimePicker : DateTimePicker
    {
        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int SetWindowTheme(IntPtr hWnd, string pszSubAppName, string pszSubIdList);

        protected override void OnHandleCreated(EventArgs e)
        {
            // Runs after the base call so the window handle exists; if uxtheme.dll cannot be
            // called, the picker keeps its default themed look.
            base.OnHandleCreated(e);
            try
            {
                // This strips Windows' visual styles from the picker
                // so that custom colors can take over.
                SetWindowTheme(this.Handle, "", "");
            }
            catch { }
        }
    }
}
