/*
 * Gathers Win32 interop declarations used elsewhere in the program. These are P/Invoke entry
 * points for clipboard format registration, the native thread id and shell item ID lists. It also
 * holds an HRESULT-style enum, a window message constant, COM interface and service GUIDs, and a
 * RECT struct with the native left/top/right/bottom layout.
 */
namespace TimeTraveler
{
    using System;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Security.Permissions;
    using System.Drawing;

    public class NativeFunctions
    {
        /// <summary>
        /// Registers a new clipboard format. 
        /// </summary>
        [DllImport("User32.dll", CharSet = CharSet.Auto)]
        public static extern uint RegisterClipboardFormat(string lpszFormat);
        [DllImport("kernel32.dll")]
        public static extern int GetCurrentThreadId();
        /// <summary>
        /// The shell writes the path into the StringBuilder, so the caller must give it a capacity
        /// of at least MAX_PATH characters; a zero return means no file system path was produced.
        /// </summary>
        [DllImport("shell32.dll")]
        public static extern int SHGetPathFromIDList(IntPtr pidl, StringBuilder pszPath);
        /// <summary>
        /// ILCombine returns a newly allocated ID list that the caller owns and must release with
        /// ILFree.
        /// </summary>
        [DllImport("shell32.dll")]
        public static extern IntPtr ILCombine(IntPtr pidl1, IntPtr pidl2);
        [DllImport("shell32.dll")]
        public static extern void ILFree(IntPtr pidl);
    }

    /// <summary>
    /// HRESULT success codes: OK handled, FALSE not handled.
    /// </summary>
    public enum S
    {
        OK = 0,
        FALSE = 1
    }

    /// <summary>
    /// Window messages.
    /// </summary>
    public static class Win32
    {
        public const uint WM_KEYDOWN = 0x0100;
    }

    /// <summary>
    /// Marked abstract so it cannot be instantiated; it only carries static GUID fields.
    /// </summary>
    abstract class ExplorerGUIDs
    {
        public static Guid IID_IWebBrowserApp = new Guid( "{0002DF05-0000-0000-C000-000000000046}" );
        public static Guid IID_IUnknown = new Guid( "{00000000-0000-0000-C000-000000000046}" );
        public static Guid IID_IDataObject = new Guid( "{0000010e-0000-0000-C000-000000000046}" );
        public static Guid IID_IShellBrowser = new Guid( "{000214E2-0000-0000-C000-000000000046}" );
        public static Guid SID_STopLevelBrowser = new Guid( "{4C96BE40-915C-11CF-99D3-00AA004AE837}" );
    }
    
    public struct RECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;

        /// <summary>
        /// RECT stores edges rather than a size, so Rectangle(10, 20, 5, 8) becomes left 10, top
        /// 20, right 15, bottom 28.
        /// </summary>
        public RECT(Rectangle r)
        {
            left = r.Left;
            top = r.Top;
            right = r.Right;
            bottom = r.Bottom;
        }
    }
}
