/*
 * Recolors the content pane of a Windows Explorer window, and tells whether a browser window
 * belongs to Explorer. SetBackgroundColor finds the folder ListView through a native helper. The
 * first time it can, it stores that ListView's original background in a static field. It then
 * sends ListView messages to apply either a tint or that stored original. A tint comes from a
 * SystemColors name, looked up in a static table filled by the static constructor; the table gives
 * a Win32 system color index, which a native helper turns into an OLE color, and with no name a
 * light gray is used.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using SHDocVw;

namespace TimeTraveler
{
    internal class ExplorerPlugIn
    {
        // The win32 system color indexes
        private enum Win32SystemColors : uint
        {
            COLOR_SCROLLBAR = 0,
            COLOR_BACKGROUND = 1,
            COLOR_ACTIVECAPTION = 2,
            COLOR_INACTIVECAPTION = 3,
            COLOR_MENU = 4,
            COLOR_WINDOW = 5,
            COLOR_WINDOWFRAME = 6,
            COLOR_MENUTEXT = 7,
            COLOR_WINDOWTEXT = 8,
            COLOR_CAPTIONTEXT = 9,
            COLOR_ACTIVEBORDER = 10,
            COLOR_INACTIVEBORDER = 11,
            COLOR_APPWORKSPACE = 12,
            COLOR_HIGHLIGHT = 13,
            COLOR_HIGHLIGHTTEXT = 14,
            COLOR_BTNFACE = 15,
            COLOR_BTNSHADOW = 16,
            COLOR_GRAYTEXT = 17,
            COLOR_BTNTEXT = 18,
            COLOR_INACTIVECAPTIONTEXT = 19,
            COLOR_BTNHIGHLIGHT = 20,
            COLOR_3DDKSHADOW = 21,
            COLOR_3DLIGHT = 22,
            COLOR_INFOTEXT = 23,
            COLOR_INFOBK = 24,
            COLOR_HOTLIGHT = 26,
            COLOR_GRADIENTACTIVECAPTION = 27,
            COLOR_GRADIENTINACTIVECAPTION = 28,
            COLOR_MENUHILIGHT = 29,
            COLOR_MENUBAR = 30
        }

        /// <summary>
        /// ListView message codes sent through SendMessage; wParam is always zero here and lParam
        /// carries the COLORREF.
        /// </summary>
        private const uint LVM_GETBKCOLOR = 0x1000;
        private const uint LVM_SETBKCOLOR = 0x1001;
        private const uint LVM_SETTEXTBKCOLOR = 0x1026;

        // Sets the background color of the Explorer window
        // When inThePast is true, colorName is the Windows background color if it is not null;
        // gray, otherwise.
        // When inThePast is false, the original Explorer background color is restored.
        // Handle is the handle to the Explorer window
        public static void SetBackgroundColor(
            bool inThePast,
            string colorName,
            int handle)
        {
            Trace.TraceInformation(
                "SetBackugroundColor()");

            // Get the explorer ListView handle
            IntPtr listViewHandle = getExplorerListViewHandle(new IntPtr(handle));
            // Without the ListView nothing can be recolored, so the call ends before reading or
            // caching any color.
            if (listViewHandle == IntPtr.Zero)
            {
                Trace.TraceError("ListView handle is null");
                return;
            }

            // Get the current color of the background
            if (s_explorerBackgroundColor == 0)
            {
                // Only the first successful call captures the original color; later calls,
                // including the one that restores it, reuse the cached value, so it must be read
                // before any tint is applied. Zero doubles as the "not captured" marker, so a zero
                // reply is treated as failure and nothing is changed.
                int currentColor = SendMessage(listViewHandle, LVM_GETBKCOLOR, IntPtr.Zero, IntPtr.Zero);
                if (currentColor != 0)
                {
                    s_explorerBackgroundColor = currentColor;
                }
                else
                {
                    Trace.TraceError("The color is null, bailing out");
                    return;
                }
            }
            // Starts from the original color, which is what a call with inThePast false applies,
            // and what remains when a named system color cannot be resolved.
            IntPtr color = new IntPtr(s_explorerBackgroundColor);

            // Change the background color, if we are in the past
            if (inThePast)
            {
                // A null name selects a light gray: ColorTranslator.ToOle packs a plain color as R
                // | G<<8 | B<<16, so RGB(225,225,225) becomes 0x00E1E1E1.
                if (colorName != null)
                {
                    // System color
                    int systemColor;
                    // colorName must be one of the SystemColors names registered in the static
                    // constructor, since the dictionary indexer throws KeyNotFoundException for
                    // any other name. When the native lookup returns false, color keeps the
                    // original.
                    if (getSystemColorForOle((int)s_systemColorMapping[colorName], out systemColor))
                    {
                        color = new IntPtr(systemColor);
                    }
                }
                else
                {
                    // Gray
                    color = new IntPtr(ColorTranslator.ToOle(System.Drawing.Color.FromArgb(225, 225, 225)));
                }
            }

            Trace.TraceInformation("Setting Explorer background to " + color.ToString());

            // Set the background color
            if (SendMessage(
                listViewHandle,
                LVM_SETBKCOLOR,
                IntPtr.Zero,
                color) == 0)
            {
                // SendMessage is declared with SetLastError, so the error code left by the failing
                // call can be read here.
                int lastError = Marshal.GetLastWin32Error();
                Trace.TraceError("Failed to send message LVM_SETBKCOLOR. Error code is " + lastError);
            }
            else
            {
                Trace.TraceInformation("The background color has been successfully set");
            }

            // Make the text background color the same as the listview background color
            if (SendMessage(
                listViewHandle,
                LVM_SETTEXTBKCOLOR,
                IntPtr.Zero,
                color) == 0)
            {
                // A failure here is only logged; the list background set by the previous message
                // stays in place.
                int lastError = Marshal.GetLastWin32Error();
                Trace.TraceError("Failed to send message LVM_SETTEXTBKCOLOR. Error code is " + lastError);
            }
        }

        // Determines whether the given explorer window is Windows Explorer
        public static bool IsWindowsExplorer(
            ref WebBrowserClass explorer)
        {
            // FullName is the path of the program hosting the window. Lowercasing makes the
            // comparison case-insensitive, and whichever separator comes last ends the directory
            // part: "C:\Windows\Explorer.EXE" gives "explorer.exe". With no separator both indexes
            // are -1, so Substring(0) keeps the whole name.
            string lowerName = explorer.FullName.ToLower();

            // Get the file name
            int lastSlash = lowerName.LastIndexOf('/');
            int lastBackslash = lowerName.LastIndexOf('\\');
            string fileName;
            if (lastSlash > lastBackslash)
            {
                fileName = lowerName.Substring(lastSlash + 1);
            }
            else
            {
                fileName = lowerName.Substring(lastBackslash + 1);
            }

            // Is it Windows Explorer?
            if (fileName == "explorer.exe")
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// For the set messages the returned value is zero on failure; for LVM_GETBKCOLOR it is the
        /// current COLORREF.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern int SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        // Finds the hand of the ListView control that implements the window that shows the content of
        // a folder
        [DllImport("VSSTimeTraveler.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr getExplorerListViewHandle(
            IntPtr explorerHandle);

        // Finds the handle of the TreeView control that implements the window that shows the root folders
        [DllImport("VSSTimeTraveler.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr getExplorerTreeViewHandle(
            IntPtr explorerHandle);

        // Gets the OLE color for the specified system color
        [DllImport("VSSTimeTraveler.dll", CharSet = CharSet.Auto)]
        private static extern bool getSystemColorForOle(
            int index,
            out int oleColor);

        /// <summary>
        /// Maps each SystemColors name, as returned by Color.Name, to the Win32 index passed to
        /// getSystemColorForOle. The Control, ControlDark, ControlDarkDark, ControlLight and
        /// ControlLightLight names all map to COLOR_WINDOW, so they produce the same tint. Add
        /// throws on a repeated key, so each name may appear only once.
        /// </summary>
        static ExplorerPlugIn()
        {
            s_systemColorMapping = new Dictionary<string, Win32SystemColors>();
            s_systemColorMapping.Add(SystemColors.ActiveBorder.Name, Win32SystemColors.COLOR_ACTIVEBORDER);
            s_systemColorMapping.Add(SystemColors.ActiveCaption.Name, Win32SystemColors.COLOR_ACTIVECAPTION);
            s_systemColorMapping.Add(SystemColors.ActiveCaptionText.Name, Win32SystemColors.COLOR_CAPTIONTEXT);
            s_systemColorMapping.Add(SystemColors.AppWorkspace.Name, Win32SystemColors.COLOR_APPWORKSPACE);
            s_systemColorMapping.Add(SystemColors.ButtonFace.Name, Win32SystemColors.COLOR_BTNFACE);
            s_systemColorMapping.Add(SystemColors.ButtonHighlight.Name, Win32SystemColors.COLOR_BTNHIGHLIGHT);
            s_systemColorMapping.Add(SystemColors.ButtonShadow.Name, Win32SystemColors.COLOR_BTNSHADOW);
            s_systemColorMapping.Add(SystemColors.Control.Name, Win32SystemColors.COLOR_WINDOW);
            s_systemColorMapping.Add(SystemColors.ControlDark.Name, Win32SystemColors.COLOR_WINDOW);
            s_systemColorMapping.Add(SystemColors.ControlDarkDark.Name, Win32SystemColors.COLOR_WINDOW);
            s_systemColorMapping.Add(SystemColors.ControlLight.Name, Win32SystemColors.COLOR_WINDOW);
            s_systemColorMapping.Add(SystemColors.ControlLightLight.Name, Win32SystemColors.COLOR_WINDOW);
            s_systemColorMapping.Add(SystemColors.ControlText.Name, Win32SystemColors.COLOR_WINDOWTEXT);
            s_systemColorMapping.Add(SystemColors.Desktop.Name, Win32SystemColors.COLOR_BACKGROUND);
            s_systemColorMapping.Add(SystemColors.GradientActiveCaption.Name, Win32SystemColors.COLOR_GRADIENTACTIVECAPTION);
            s_systemColorMapping.Add(SystemColors.GradientInactiveCaption.Name, Win32SystemColors.COLOR_GRADIENTINACTIVECAPTION);
            s_systemColorMapping.Add(SystemColors.GrayText.Name, Win32SystemColors.COLOR_GRAYTEXT);
            s_systemColorMapping.Add(SystemColors.Highlight.Name, Win32SystemColors.COLOR_HIGHLIGHT);
            s_systemColorMapping.Add(SystemColors.HighlightText.Name, Win32SystemColors.COLOR_HIGHLIGHTTEXT);
            s_systemColorMapping.Add(SystemColors.HotTrack.Name, Win32SystemColors.COLOR_HOTLIGHT);
            s_systemColorMapping.Add(SystemColors.InactiveBorder.Name, Win32SystemColors.COLOR_INACTIVEBORDER);
            s_systemColorMapping.Add(SystemColors.InactiveCaption.Name, Win32SystemColors.COLOR_INACTIVECAPTION);
            s_systemColorMapping.Add(SystemColors.InactiveCaptionText.Name, Win32SystemColors.COLOR_INACTIVECAPTIONTEXT);
            s_systemColorMapping.Add(SystemColors.Info.Name, Win32SystemColors.COLOR_INFOBK);
            s_systemColorMapping.Add(SystemColors.InfoText.Name, Win32SystemColors.COLOR_INFOTEXT);
            s_systemColorMapping.Add(SystemColors.Menu.Name, Win32SystemColors.COLOR_MENU);
            s_systemColorMapping.Add(SystemColors.MenuBar.Name, Win32SystemColors.COLOR_MENUBAR);
            s_systemColorMapping.Add(SystemColors.MenuHighlight.Name, Win32SystemColors.COLOR_MENUHILIGHT);
            s_systemColorMapping.Add(SystemColors.MenuText.Name, Win32SystemColors.COLOR_MENUTEXT);
            s_systemColorMapping.Add(SystemColors.ScrollBar.Name, Win32SystemColors.COLOR_SCROLLBAR);
            s_systemColorMapping.Add(SystemColors.Window.Name, Win32SystemColors.COLOR_WINDOW);
            s_systemColorMapping.Add(SystemColors.WindowFrame.Name, Win32SystemColors.COLOR_WINDOWFRAME);
            s_systemColorMapping.Add(SystemColors.WindowText.Name, Win32SystemColors.COLOR_WINDOWTEXT);
        }

        /// <summary>
        /// Original ListView background as a COLORREF; zero means not yet captured. Being static,
        /// it holds the color of the first window read successfully and is reused for every later
        /// window.
        /// </summary>
        private static int s_explorerBackgroundColor;
        /// <summary>
        /// Keys compare with the default string comparer, so a name must match the SystemColors
        /// name exactly, including case.
        /// </summary>
        private static Dictionary<string,Win32SystemColors> s_systemColorMapping;
    }
}
