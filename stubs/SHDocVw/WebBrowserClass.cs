// Stand-in for Windows' SHDocVw interop assembly: the Explorer window (WebBrowserClass) that hosts
// the TimeTraveler band, with only the members the band uses. The program hosting the band plays
// Explorer: it gives the window's handle, executable and folder view, and learns of the band bars
// to show. Navigate moves the window to a location and raises the navigation events.
using System;

namespace SHDocVw
{
    public delegate void DWebBrowserEvents_NavigateCompleteEventHandler(string URL);
    public delegate void DWebBrowserEvents2_NavigateComplete2EventHandler(object pDisp, ref object URL);
    public delegate void DWebBrowserEvents2_DocumentCompleteEventHandler(object pDisp, ref object URL);
    public delegate void DWebBrowserEvents2_DownloadCompleteEventHandler();

    /// <summary>The service of an Explorer site (unused by the band but for its alias).</summary>
    public interface IServiceProvider
    {
    }

    public class WebBrowserClass
    {
        public event DWebBrowserEvents_NavigateCompleteEventHandler NavigateComplete;
        public event DWebBrowserEvents2_NavigateComplete2EventHandler NavigateComplete2;
        public event DWebBrowserEvents2_DocumentCompleteEventHandler DocumentComplete;
        public event DWebBrowserEvents2_DownloadCompleteEventHandler DownloadComplete;

        /// <summary>Raised when the band asks to show (true) or hide (false) the bar of that class id.</summary>
        public event Action<string, bool> BrowserBarShown;

        /// <summary>The location shown, as a URL: a path navigated to becomes a file URL.</summary>
        public string LocationURL { get; private set; }

        /// <summary>The window's handle, set by the host.</summary>
        public int HWND { get; set; }

        /// <summary>The path of the host's executable.</summary>
        public string FullName { get; set; }

        /// <summary>The view of the folder shown (a Shell32.ShellFolderView), set by the host for each location.</summary>
        public object Document { get; set; }

        /// <summary>Set by the host: turns a location into the folder view that shows it (null if it cannot).</summary>
        public Func<string, object> OpenFolder { get; set; }

        public void Navigate(string URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers)
        {
            object view = OpenFolder == null ? null : OpenFolder(URL);
            if (view == null)
            {
                throw new System.Runtime.InteropServices.COMException("Cannot open " + URL);
            }
            LocationURL = URL.Contains("://") ? URL : "file://" + URL;
            Document = view;
            object location = URL;
            if (NavigateComplete != null)
                NavigateComplete(URL);
            if (NavigateComplete2 != null)
                NavigateComplete2(this, ref location);
            if (DownloadComplete != null)
                DownloadComplete();
            if (DocumentComplete != null)
                DocumentComplete(this, ref location);
        }

        public void ShowBrowserBar(ref object pvaClsid, ref object pvarShow, ref object pvarSize)
        {
            if (BrowserBarShown != null)
                BrowserBarShown((string)pvaClsid, (bool)pvarShow);
        }
    }
}
