using System;
using System.CodeDom.Compiler;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace TimeTraveler
{
    //
    // List view drawn with the explorer visual theme
    //
    public class ListView : System.Windows.Forms.ListView
    {
        /// <summary>
        /// Sets the visual theme of a native window handle.
        /// </summary>
        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        private static extern int SetWindowTheme(IntPtr handle, string appName, string subIdList);

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);

            // Runs on every handle creation, since a recreated handle starts without the explorer
            // theme.
            SetWindowTheme(Handle, "explorer", null);
        }
    }   // End of class ListView

}   // End of namespace TimeTraveler
